using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;

sealed class MailNotice {
    public string From;
    public string Subject;
}

sealed class Imap : IDisposable {
    readonly TcpClient socket;
    Stream stream;
    BufferedStream input;
    /// <summary>
    /// Counter for command tags; the first command gets A0001, and each Command call increments it.
    /// </summary>
    int commandNumber;

    internal Imap(Stream stream) {
        SetStream(stream);
    }

    public Imap(MailAccount account)
        : this(account, account.Proton ? "127.0.0.1" : "imap.gmail.com", account.Proton ? account.Port : 993) {
    }

    internal Imap(MailAccount account, string host, int port) {
        socket = new TcpClient();
        try {
            Task connect = socket.ConnectAsync(host, port);
            // The wait handle bounds the connect to 9 seconds; once it signals, GetResult rethrows
            // the task's exception if the connect failed.
            if (!((IAsyncResult)connect).AsyncWaitHandle.WaitOne(9000)) throw new IOException(L.T("ConnectTimeout"));
            connect.GetAwaiter().GetResult();
            // Each blocking socket read or write now gives up after 12 seconds, so ReadLine cannot
            // wait forever on a silent server.
            socket.ReceiveTimeout = socket.SendTimeout = 12000;
            SetStream(socket.GetStream());
            // Gmail and implicit-TLS accounts start TLS before the greeting, so the * OK line is
            // read encrypted. Plain-start Proton accounts read the greeting in clear and then
            // upgrade with STARTTLS. In both paths TLS is in place before Login sends credentials.
            if (!account.Proton || account.ImplicitTls) StartTls(host, account);
            if (!ReadLine().StartsWith("* OK", StringComparison.OrdinalIgnoreCase)) throw new IOException(L.T("ServerRejected"));
            if (account.Proton && !account.ImplicitTls) {
                Command("STARTTLS", L.T("BridgeStartTls"));
                StartTls(host, account);
            }
            Login(account);
        } catch {
            Dispose();
            throw;
        }
    }

    void SetStream(Stream active) {
        stream = active;
        input = new BufferedStream(active, 8192);
    }

    void StartTls(string host, MailAccount account) {
        SslStream secure = new SslStream(stream, false, delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) {
            // Proton accounts ignore chain errors and accept only a certificate whose SHA-256
            // fingerprint equals CertificatePin. Gmail needs a chain and host name with no policy
            // errors.
            return account.Proton ? cert != null && string.Equals(Fingerprint(cert.GetRawCertData()), account.CertificatePin, StringComparison.Ordinal) : errors == SslPolicyErrors.None;
        }, null, EncryptionPolicy.RequireEncryption);
        try {
            // Only TLS 1.2 is offered, and revocation is checked for Gmail but not for pinned
            // certificates.
            secure.AuthenticateAsClient(host, null, SslProtocols.Tls12, !account.Proton);
            // A session lacking either encryption or signing is handled like a failed handshake by
            // the catch below.
            if (!secure.IsEncrypted || !secure.IsSigned) throw new AuthenticationException(L.T("TlsProtection"));
            SetStream(secure);
        } catch (AuthenticationException) {
            secure.Dispose();
            throw new IOException(account.Proton ? L.T("BridgeTls") : L.T("GmailTls"));
        } catch {
            secure.Dispose();
            throw;
        }
    }

    internal void Login(MailAccount account) {
        string command = "LOGIN " + Quote(account.User) + " " + Quote(SettingsStore.Unprotect(account.Secret));
        if (account.Proton) Command(command, L.T("BridgeLogin"));
        else Command(command, L.T("GmailLogin"), null, delegate(string response) {
            if (response.IndexOf("application-specific password", StringComparison.OrdinalIgnoreCase) < 0) {
                return null;
            }
            return L.T("GmailAppPasswordRequired");
        });
    }

    public static string Fingerprint(byte[] certificate) {
        using (SHA256 hash = SHA256.Create()) {
            return Convert.ToBase64String(hash.ComputeHash(certificate));
        }
    }

    /// <summary>
    /// Accepts DER or PEM. When a PEM block is found, only the first block's base64 body is
    /// decoded. Anything that is not a single X.509 certificate, such as a PKCS#12 file, throws.
    /// </summary>
    public static string ReadCertificate(string path) {
        byte[] bytes = File.ReadAllBytes(path);
        Match pem = Regex.Match(Encoding.ASCII.GetString(bytes), "-----BEGIN CERTIFICATE-----(.*?)-----END CERTIFICATE-----", RegexOptions.Singleline);
        if (pem.Success) bytes = Convert.FromBase64String(pem.Groups[1].Value);
        if (X509Certificate2.GetCertContentType(bytes) != X509ContentType.Cert) throw new IOException(L.T("BridgeCertificateRequired"));
        using (X509Certificate2 certificate = new X509Certificate2(bytes)) return Fingerprint(certificate.RawData);
    }

    static string Quote(string value) {
        // Empty values and any character outside printable ASCII 0x20–0x7E are refused. Backslash
        // and quote are escaped, so a"b is sent as "a\"b".
        if (value.Length == 0 || value.Any(delegate(char c) { return c < 0x20 || c > 0x7e; })) throw new IOException(L.T("ImapAscii"));
        return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    public Tuple<uint, uint> Inbox() {
        uint validity = 0;
        uint next = 0;
        Command("EXAMINE INBOX", L.T("InboxUnavailable"), delegate(string response, byte[] bytes) {
            // Only the first bracketed code on each line is read, so "* OK [UIDNEXT 42]" sets next
            // to 42. An unparsable number makes TryParse write 0, which the check below rejects.
            Match status = Regex.Match(response, @"\[(UIDVALIDITY|UIDNEXT) (\d+)\]", RegexOptions.IgnoreCase);
            if (status.Success) {
                if (status.Groups[1].Value.Equals("UIDVALIDITY", StringComparison.OrdinalIgnoreCase)) uint.TryParse(status.Groups[2].Value, out validity);
                else uint.TryParse(status.Groups[2].Value, out next);
            }
        });
        if (validity == 0 || next == 0) throw new IOException(L.T("InboxStateMissing"));
        return Tuple.Create(validity, next);
    }

    public List<uint> Search(uint first, uint last) {
        SortedSet<uint> result = new SortedSet<uint>();
        bool received = false;
        Command("UID SEARCH UID " + first + ":" + last, L.T("SearchFailed"), delegate(string response, byte[] bytes) {
            // Both an empty "* SEARCH" and one with UIDs count as a reply, and Substring(8) drops
            // that prefix. UIDs outside first..last are discarded: with first 40, last 45 and "*
            // SEARCH 41 44 7" the result is [41, 44], sorted and deduplicated.
            if (!response.Equals("* SEARCH", StringComparison.OrdinalIgnoreCase) && !response.StartsWith("* SEARCH ", StringComparison.OrdinalIgnoreCase)) return;
            received = true;
            foreach (string token in response.Substring(8).Split(' ')) {
                uint id;
                if (uint.TryParse(token, out id) && id >= first && id <= last) result.Add(id);
            }
        });
        if (!received) throw new IOException(L.T("SearchMissing"));
        return result.ToList();
    }

    public SortedDictionary<uint, MailNotice> Headers(IList<uint> ids) {
        SortedDictionary<uint, MailNotice> result = new SortedDictionary<uint, MailNotice>();
        HashSet<uint> requested = new HashSet<uint>(ids);
        Command("UID FETCH " + string.Join(",", ids) + " (UID BODY.PEEK[HEADER.FIELDS (FROM SUBJECT)])", L.T("HeadersFailed"), delegate(string response, byte[] bytes) {
            if (bytes == null) return;
            uint uid;
            // The UID is looked for in the whole line, including the tail read after the literal,
            // and a header reply without one aborts the fetch. UIDs that were not requested are
            // dropped, and a repeated UID replaces the earlier entry.
            Match id = Uid.Match(response);
            if (!id.Success || !uint.TryParse(id.Groups[1].Value, out uid)) throw new IOException(L.T("MessageIdMissing"));
            if (requested.Contains(uid)) result[uid] = MailHeaders.Parse(bytes);
        });
        return result;
    }

    void Command(string command, string error, Action<string, byte[]> onResponse = null, Func<string, string> loginError = null) {
        // Tag is A plus the count padded to four digits, e.g. A0007; past 9999 it simply grows
        // longer.
        string tag = "A" + (++commandNumber).ToString("D4", CultureInfo.InvariantCulture);
        byte[] request = Encoding.ASCII.GetBytes(tag + " " + command + "\r\n");
        stream.Write(request, 0, request.Length);
        stream.Flush();
        for (int replies = 0; replies < 8192; replies++) {
            string response = ReadLine();
            byte[] literal = null;
            // A line ending in {n} or {n+} announces n raw bytes. They are read from input, the
            // same buffer ReadLine uses, so no bytes are skipped between the two.
            Match size = Literal.Match(response);
            if (size.Success) {
                int length;
                if (!int.TryParse(size.Groups[1].Value, out length) || length > 1 << 20) throw new IOException(L.T("HeaderTooLarge"));
                literal = new byte[length];
                for (int read = 0; read < length;) {
                    int count = input.Read(literal, read, length - read);
                    if (count == 0) throw new EndOfStreamException(L.T("ConnectionClosed"));
                    read += count;
                }
                // The line that follows the literal is appended, so the callback sees the prefix,
                // a space and that tail as one string.
                response += " " + ReadLine();
            }
            if (onResponse != null) onResponse(response, literal);
            if (response.StartsWith("* BYE", StringComparison.OrdinalIgnoreCase)) throw new IOException(L.T("ServerDisconnected"));
            if (response.StartsWith(tag + " ", StringComparison.Ordinal)) {
                // Only a tagged OK ends the command. Any other tagged reply throws with
                // loginError's text when it gives one, and otherwise with error.
                if (response.Equals(tag + " OK", StringComparison.OrdinalIgnoreCase) || response.StartsWith(tag + " OK ", StringComparison.OrdinalIgnoreCase)) return;
                string message = loginError == null ? null : loginError(response);
                throw new IOException(message ?? error);
            }
        }
        throw new IOException(L.T("TooManyReplies"));
    }

    /// <summary>
    /// Reads up to LF and strips a trailing CR. Bytes are decoded as ASCII, so bytes above 0x7F
    /// become '?'. A line reaching 1 MiB without an LF throws ReplyTooLong.
    /// </summary>
    string ReadLine() {
        using (MemoryStream bytes = new MemoryStream()) {
            while (bytes.Length < 1 << 20) {
                int value = input.ReadByte();
                if (value < 0) throw new EndOfStreamException(L.T("ConnectionClosed"));
                if (value == '\n') return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r');
                bytes.WriteByte((byte)value);
            }
        }
        throw new IOException(L.T("ReplyTooLong"));
    }

    /// <summary>
    /// stream is null when construction failed before SetStream, and socket is null for the
    /// stream-only constructor; the socket is closed even if disposing the stream throws.
    /// </summary>
    public void Dispose() {
        try { if (stream != null) stream.Dispose(); }
        finally { if (socket != null) socket.Close(); }
    }

    static readonly Regex Literal = new Regex(@"\{(\d+)\+?\}$");
    static readonly Regex Uid = new Regex(@"\bUID (\d+)\b", RegexOptions.IgnoreCase);
}

static class MailHeaders {
    static readonly Regex EncodedWord = new Regex(@"=\?([^?\s]+)\?([bBqQ])\?([^?]*)\?=");
    static readonly Regex EncodedWhitespace = new Regex(@"(\?=)[ \t]+(?==\?[^?\s]+\?[bBqQ]\?)");

    public static MailNotice Parse(byte[] headers) {
        string text = Encoding.UTF8.GetString(headers);
        // A replacement character means the bytes were not valid UTF-8, so they are re-read as
        // ISO-8859-1, which maps every byte to a character.
        if (text.Contains("\uFFFD")) text = Encoding.GetEncoding(28591).GetString(headers);
        text = Regex.Replace(text, @"\r?\n[ \t]+", " ");
        string rawFrom = Read(text, "From", L.T("UnknownSender"));
        string value = rawFrom;
        // A parsable address gives its display name, decoded, or the bare address when the name is
        // empty. Text that is not an address is decoded and used as is.
        try { MailAddress address = new MailAddress(rawFrom); value = address.DisplayName.Length == 0 ? address.Address : Decode(address.DisplayName); }
        catch (FormatException) { value = Decode(rawFrom); }
        catch (ArgumentException) { value = Decode(rawFrom); }
        return new MailNotice { From = SingleLine(value, L.T("UnknownSender")), Subject = SingleLine(Decode(Read(text, "Subject", "")), L.T("NoSubject")) };
    }

    static string Read(string headers, string field, string fallback) {
        Match match = Regex.Match(headers, "^" + field + @":[ \t]*([^\r\n]*)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        return match.Success ? match.Groups[1].Value : fallback;
    }

    static string Decode(string header) {
        // Whitespace between two adjacent encoded words is removed, so "=?utf-8?q?a?=
        // =?utf-8?q?b?=" decodes to "ab".
        header = EncodedWhitespace.Replace(header, "$1");
        return EncodedWord.Replace(header, word => {
            try {
                // A suffix after * in the charset name is dropped. An unknown charset or malformed
                // base64 throws, and the catches below keep the word as written.
                Encoding encoding = Encoding.GetEncoding(word.Groups[1].Value.Split('*')[0]);
                string encoded = word.Groups[3].Value;
                byte[] bytes;
                if (word.Groups[2].Value.Equals("B", StringComparison.OrdinalIgnoreCase)) bytes = Convert.FromBase64String(encoded);
                else {
                    List<byte> q = new List<byte>();
                    for (int i = 0; i < encoded.Length; i++) {
                        byte value;
                        // =XX becomes that byte and _ becomes a space; an = not followed by two
                        // hex digits is kept as is.
                        if (encoded[i] == '=' && i + 2 < encoded.Length && byte.TryParse(encoded.Substring(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value)) {
                            q.Add(value);
                            i += 2;
                        } else q.Add(encoded[i] == '_' ? (byte)0x20 : (byte)encoded[i]);
                    }
                    bytes = q.ToArray();
                }
                return encoding.GetString(bytes);
            } catch (ArgumentException) {
                return word.Value;
            } catch (FormatException) {
                return word.Value;
            }
        });
    }

    static string SingleLine(string value, string fallback) {
        // Control characters, line and paragraph separators and bidirectional formatting marks
        // become spaces, so a field cannot break lines or reorder the displayed text.
        string text = Regex.Replace(value, @"[\p{Cc}\u061C\u200E\u200F\u2028-\u202E\u2066-\u2069]", " ").Trim();
        // Empty after trimming gives the fallback; longer text is cut to 300 characters.
        return text.Length == 0 ? fallback : (text.Length > 300 ? text.Substring(0, 300) : text);
    }
}
