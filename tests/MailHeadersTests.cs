/*
 * Feeds raw header bytes to MailHeaders.Parse and checks the sender and subject it produces for
 * display.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

public class MailHeadersTests {
    static MailNotice Parse(string headers) { return MailHeaders.Parse(Encoding.UTF8.GetBytes(headers)); }

    [Fact]
    public void DecodesBAndQWordsAndJoinsAdjacentOnes() {
        // Adjacent encoded words separated only by whitespace join with nothing between them, even
        // in different charsets, giving Møde på fredag.
        MailNotice notice = Parse("From: =?UTF-8?B?U8O4cmVu?= <soren@example.com>\r\nSubject: =?iso-8859-1?Q?M=F8de_p=E5?= =?UTF-8?Q?_fredag?=\r\n\r\n");
        Assert.Equal("Søren", notice.From);
        Assert.Equal("Møde på fredag", notice.Subject);
        // An encoded word in an unknown charset is kept as written.
        Assert.Equal("=?x-unknown?Q?abc?=", Parse("Subject: =?x-unknown?Q?abc?=\r\n").Subject);
    }

    [Fact]
    public void ShowsDisplayNameOrBareAddressAndFallbacks() {
        Assert.Equal("Ann Lee", Parse("From: \"Ann Lee\" <ann@example.com>\r\n").From);
        Assert.Equal("ann@example.com", Parse("From: <ann@example.com>\r\nSubject:\r\n").From);
        // A From that cannot be read as an address is shown as it stands.
        Assert.Equal("not an address <", Parse("From: not an address <\r\n").From);
        MailNotice empty = Parse("X-Other: 1\r\n");
        Assert.Equal(L.T("UnknownSender"), empty.From);
        Assert.Equal(L.T("NoSubject"), empty.Subject);
    }

    [Fact]
    public void KeepsOneLineCutAt300AndFallsBackToLatin1() {
        // CR, LF and the right-to-left override each become a space, so Hello and world end up
        // three spaces apart.
        Assert.Equal("Hello   world", Parse("From: a@b.c\r\nSubject: =?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Hello\r\n\u202Eworld")) + "?=\r\n").Subject);
        Assert.Equal("Folded line", Parse("Subject: Folded\r\n line\r\n").Subject);
        // Subjects are cut at 300 characters: 400 go in and 300 come out.
        Assert.Equal(new string('x', 300), Parse("Subject: " + new string('x', 400) + "\r\n").Subject);
        // Bytes that are not valid UTF-8 are read as Latin-1 (code page 28591).
        byte[] latin1 = Encoding.GetEncoding(28591).GetBytes("Subject: Blåbær\r\n");
        Assert.Equal("Blåbær", MailHeaders.Parse(latin1).Subject);
    }
}
