/*
 * Holds every user-facing text in English and Danish and returns the one for the active language.
 * A language preference is "da", "en" or "auto", and "auto" follows the Windows UI culture,
 * picking Danish only when its two-letter code is "da". The resolved choice sits in one static
 * volatile field. That field is set from the current UI culture when the type loads, replaced by
 * Select, and read by T on each call. T looks a key up in the fixed table and fills in any {0}
 * placeholders from its arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

/// <summary>
/// Static holder, so the chosen language is process-wide: every caller of T sees the same choice,
/// and a change made through Select applies to every text produced after it.
/// </summary>
static class L {
    /// <summary>
    /// Holds the resolved code, which is always "da" or "en" and never "auto". The initializer
    /// passes "auto", so at type load it follows CurrentUICulture. Because the field is volatile, a
    /// value written by Select on one thread is seen by T on other threads without a lock. It is
    /// declared before Messages and static initializers run in text order, but Resolve never
    /// touches the table, so that order does not matter here.
    /// </summary>
    static volatile string activeLanguage = Resolve("auto", CultureInfo.CurrentUICulture);

    /// <summary>
    /// Read-only view of the resolved code, for callers that need to know which of the two
    /// languages is in use rather than fetch a text.
    /// </summary>
    public static string ActiveLanguage { get { return activeLanguage; } }

    /// <summary>
    /// Maps any stored preference onto the three known values. Only the exact, case-sensitive
    /// strings "da" and "en" survive. "DA", "de", the empty string and null all become "auto", so
    /// an unrecognised settings value falls back to following Windows instead of failing.
    /// </summary>
    public static string Normalize(string preference) {
        return preference == "da" || preference == "en" ? preference : "auto";
    }

    /// <summary>
    /// Turns a preference into a concrete code by way of Normalize. The culture is a parameter
    /// rather than read here, and both calls in this class pass CurrentUICulture. Examples: ("en",
    /// da-DK) gives "en" because an explicit choice wins, ("auto", da-DK) gives "da", and ("x",
    /// de-DE) normalizes to "auto" and then gives "en".
    /// </summary>
    public static string Resolve(string preference, CultureInfo windowsLanguage) {
        string selected = Normalize(preference);
        // Only Danish is detected from the culture. Every other Windows language falls back to
        // English, and so does the invariant culture, whose two-letter name is "iv".
        return selected != "auto" ? selected : windowsLanguage.TwoLetterISOLanguageName == "da" ? "da" : "en";
    }

    /// <summary>
    /// Replaces the active language at once, and later calls to T use it. Texts already returned by
    /// T are plain strings and keep the language they were produced in.
    /// </summary>
    public static void Select(string preference) {
        activeLanguage = Resolve(preference, CultureInfo.CurrentUICulture);
    }

    /// <summary>
    /// One table entry, holding the same text in both languages. Both fields are readonly and set
    /// once in the constructor, so entries cannot change after the table is built. The class is
    /// nested and sealed, so only L creates entries.
    /// </summary>
    sealed class Message {
        public readonly string English, Danish;
        public Message(string english, string danish) { English = english; Danish = danish; }
    }

    /// <summary>
    /// Fixed key-to-text table, built once at type load with the default case-sensitive string
    /// comparer, so keys must match exactly. Entries containing {0} expect one argument from T, and
    /// the rest are returned as written. CertificateFilter is written in the description|pattern
    /// form of the Windows Forms file dialog Filter syntax, with bars in both languages. A
    /// duplicate key in the initializer would make Add throw while the type loads, which fails
    /// every later use of L.
    /// </summary>
    static readonly Dictionary<string, Message> Messages = new Dictionary<string, Message> {
        { "UpdateTitle", new Message("MailPopup update available", "MailPopup – Opdatering tilgængelig") },
        { "UpdateDownload", new Message("Download update", "Hent opdatering") },
        { "UpdateInstall", new Message("Install update", "Installér opdatering") },
        { "UpdateLater", new Message("Later", "Senere") },
        { "UpdateCheck", new Message("Check for updates", "Tjek for opdateringer") },
        { "UpdateVersion", new Message("Version {0} is available.", "Ny version {0} er udkommet.") },
        { "UpdateCurrent", new Message("You have the latest version ({0}).", "Du har den nyeste version ({0}).") },
        { "UpdateInstalled", new Message("Installed version {0}", "Installeret version {0}") },
        { "UpdateNotConfigured", new Message("No update source is configured in this build.", "Der er ingen opdateringskilde i denne udgave.") },
        { "UpdateChecking", new Message("Checking for updates…", "Søger efter opdateringer…") },
        { "UpdateDownloading", new Message("Downloading and verifying…", "Henter og verificerer opdateringen…") },
        { "UpdateReady", new Message("Version {0} is downloaded and ready to install.", "Version {0} er hentet og klar til installation.") },
        { "UpdatePreviousCheck", new Message("Version {0} was found at the last successful check.", "Version {0} blev fundet ved sidste tjek.") },
        { "UpdateDownloadFailed", new Message("Could not download or verify the update. Check your connection and folder access.", "Opdateringen kunne ikke hentes eller kontrolleres. Tjek forbindelsen og adgangen til mappen.") },
        { "UpdateRechecking", new Message("Checking that version {0} is still current…", "Kontrollerer, at version {0} stadig er den nyeste…") },
        { "UpdateNewer", new Message("A different release is available. Download version {0} first.", "Hent først version {0}, som nu er tilgængelig.") },
        { "UpdateConfirm", new Message("Install MailPopup {0}? MailPopup will close and restart automatically.", "Vil du installere MailPopup {0}? MailPopup lukker og starter igen automatisk.") },
        { "UpdatePreparing", new Message("Preparing the update for installation…", "Gør opdateringen klar til installation…") },
        { "UpdateCheckFailed", new Message("Could not check for updates. Please try again later.", "Kunne ikke søge efter opdateringer. Prøv igen senere.") },
        { "UpdateInvalid", new Message("The update could not be verified.", "Opdateringen kunne ikke verificeres.") },
        { "UpdateStartFailed", new Message("The updated app did not start.", "Den opdaterede app kunne ikke starte.") },
        { "UpdateInstallFailed", new Message("MailPopup could not install the update.", "MailPopup kunne ikke installere opdateringen.") },
        { "UpdateExplanation", new Message("Download the update to prepare it for installation.", "Hent opdateringen, så den kan gøres klar til installation.") },
        { "ConnectTimeout", new Message("The connection timed out.", "Forbindelsen tog for lang tid.") },
        { "ServerRejected", new Message("The mail server rejected the connection.", "Mailserveren afviste forbindelsen.") },
        { "BridgeStartTls", new Message("Bridge rejected STARTTLS. Check the connection type.", "Bridge afviste STARTTLS. Kontrollér forbindelsestypen.") },
        { "TlsProtection", new Message("TLS must protect both confidentiality and integrity.", "TLS skal beskytte både fortrolighed og integritet.") },
        { "BridgeTls", new Message("The Bridge certificate could not be verified. Check the certificate and connection type.", "Bridge-certifikatet kunne ikke godkendes. Kontrollér certifikat og forbindelsestype.") },
        { "GmailTls", new Message("The secure connection to Gmail could not be verified.", "Gmails sikre forbindelse kunne ikke godkendes.") },
        { "BridgeLogin", new Message("Proton Mail Bridge rejected the sign-in. Use the IMAP username and password from Bridge.", "Proton Mail Bridge afviste login. Brug IMAP-brugernavn og adgangskode fra Bridge.") },
        { "GmailLogin", new Message("Gmail rejected the sign-in. Check your Gmail address and Google's 16-character app password.", "Gmail afviste login. Kontrollér Gmail-adressen og den 16-tegns appadgangskode fra Google.") },
        { "GmailAppPasswordRequired", new Message("Google requires an app password. Keep 2-Step Verification enabled and select Create an app password in Google.", "Google kræver en appadgangskode. Behold totrinsbekræftelse slået til, og vælg Opret appadgangskode hos Google.") },
        { "BridgeCertificateRequired", new Message("Select the public TLS certificate from Bridge.", "Vælg Bridges offentlige TLS-certifikat.") },
        { "ImapAscii", new Message("The IMAP username and password must contain only ASCII characters.", "IMAP-brugernavn og adgangskode skal bestå af almindelige ASCII-tegn.") },
        { "HeadersIncomplete", new Message("Some message headers are temporarily unavailable. MailPopup will try again.", "Nogle mailoplysninger kunne ikke hentes endnu. MailPopup prøver igen.") },
        { "InboxUnavailable", new Message("The inbox could not be opened.", "Indbakken kunne ikke åbnes.") },
        { "InboxStateMissing", new Message("The mail server did not report the inbox sync state.", "Mailserveren oplyste ikke indbakkens synkroniseringsstatus.") },
        { "SearchFailed", new Message("New messages could not be found.", "Nye mails kunne ikke findes.") },
        { "SearchMissing", new Message("The mail server did not return a search result.", "Mailserveren sendte ikke et søgeresultat.") },
        { "HeadersFailed", new Message("The sender and subject could not be retrieved.", "Mailens afsender og emne kunne ikke hentes.") },
        { "MessageIdMissing", new Message("The mail server returned a message without an identifier.", "Mailserveren returnerede en mail uden identifikator.") },
        { "HeaderTooLarge", new Message("The mail server sent a message header that was too large.", "Mailserveren sendte et for stort brevhoved.") },
        { "ConnectionClosed", new Message("The mail connection was closed.", "Mailforbindelsen blev lukket.") },
        { "ServerDisconnected", new Message("The mail server closed the connection.", "Mailserveren lukkede forbindelsen.") },
        { "TooManyReplies", new Message("The mail server sent too many replies.", "Mailserveren sendte for mange svar.") },
        { "ReplyTooLong", new Message("The mail server sent a reply line that was too long.", "Mailserveren sendte en for lang svarlinje.") },
        { "UnknownSender", new Message("(Unknown sender)", "(Ukendt afsender)") },
        { "NoSubject", new Message("(No subject)", "(Intet emne)") },
        { "Connected", new Message("Connected", "Forbundet") },
        { "ConnectionFailed", new Message("Could not connect. Check your network and account settings.", "Forbindelsen kunne ikke oprettes. Kontrollér netværket og kontoens opsætning.") },
        { "AlreadyRunning", new Message("MailPopup is already running. Open settings from the envelope icon by the clock.", "MailPopup kører allerede. Åbn indstillinger fra konvolutten ved uret.") },
        { "StartupFailed", new Message("MailPopup could not start.", "MailPopup kunne ikke startes.") },
        { "AccountsAndSettings", new Message("Accounts and settings", "Konti og indstillinger") },
        { "ShowDemo", new Message("Show sample popup", "Vis prøvepopup") },
        { "CustomizeMenu", new Message("Customize popup…", "Tilpas popup…") },
        { "Quit", new Message("Quit MailPopup", "Afslut MailPopup") },
        { "Connecting", new Message("Connecting…", "Forbinder…") },
        { "DuplicateAccount", new Message("This account has already been added.", "Kontoen er allerede tilføjet.") },
        { "DemoSubject", new Message("Meeting on Friday?", "Møde på fredag?") },
        { "DemoPopup", new Message("Sample popup", "Prøvepopup") },
        { "OpenProvider", new Message("Open {0}", "Åbn {0}") },
        { "BrowserFailed", new Message("Could not open your default browser.", "Standardbrowseren kunne ikke åbnes.") },
        { "SettingsSubtitle", new Message("New mail in the corner of your screen", "Nye mails i hjørnet af din skærm") },
        { "AccountList", new Message("Email accounts", "Mailkonti") },
        { "Edit", new Message("Edit", "Redigér") },
        { "Remove", new Message("Remove", "Fjern") },
        { "PopupDuration", new Message("Popup duration", "Popupvarighed") },
        { "ThreeSeconds", new Message("3 seconds", "3 sekunder") },
        { "FiveSeconds", new Message("5 seconds", "5 sekunder") },
        { "AutoStart", new Message("Start with Windows", "Start med Windows") },
        { "SaveSettings", new Message("Save settings", "Gem indstillinger") },
        { "Accounts", new Message("Accounts", "Konti") },
        { "AddAccount", new Message("Add account", "Tilføj konto") },
        { "ShowPopupFor", new Message("Show popup for", "Vis popup i") },
        { "NoAccounts", new Message("Add a Gmail account.", "Tilføj en Gmail-konto.") },
        { "NoAccountsWithBridge", new Message("Add a Gmail or Proton Mail account.", "Tilføj en Gmail- eller Proton Mail-konto.") },
        { "ProviderUnavailable", new Message("This mail provider is temporarily unavailable.", "Mailudbyderen er midlertidigt slået fra.") },
        { "SettingsSaved", new Message("Settings saved", "Indstillinger gemt") },
        { "RemovePrompt", new Message("Remove {0} from MailPopup?", "Fjern {0} fra MailPopup?") },
        { "RemoveAccount", new Message("Remove account", "Fjern konto") },
        { "EditAccount", new Message("Edit account", "Redigér konto") },
        { "Provider", new Message("Email provider", "Mailtjeneste") },
        { "ImapUser", new Message("IMAP username", "IMAP-brugernavn") },
        { "AppPassword", new Message("App password", "Appadgangskode") },
        { "BridgePort", new Message("Bridge IMAP port", "Bridge IMAP-port") },
        { "BridgeMode", new Message("Bridge connection type", "Bridge-forbindelsestype") },
        { "ImapPort", new Message("IMAP port", "IMAP-port") },
        { "ConnectionMode", new Message("Connection type", "Forbindelsestype") },
        { "ChooseCertificate", new Message("Choose certificate", "Vælg certifikat") },
        { "TestAndSave", new Message("Test and save", "Test og gem") },
        { "EmailOrUser", new Message("Email address / IMAP username", "Mailadresse / IMAP-brugernavn") },
        { "BridgePassword", new Message("Password from Bridge", "Adgangskode fra Bridge") },
        { "GooglePassword", new Message("Google app password", "Google-appadgangskode") },
        { "KeepPassword", new Message(" (leave blank to keep)", " (lad stå tom for at beholde)") },
        { "BridgeInstructions", new Message("Open the Bridge certificate export guide", "Åbn vejledningen til Bridge og eksport af certifikat") },
        { "CreateGooglePassword", new Message("Create an app password in Google", "Opret appadgangskode hos Google") },
        { "CertificateSelected", new Message("TLS certificate selected", "TLS-certifikat valgt") },
        { "GoogleTwoStep", new Message("Complete 2-Step Verification in Google, then paste Google's 16-character app password here.", "Godkend hos Google med din app til totrinsbekræftelse. Indsæt derefter Googles appadgangskode på 16 tegn her.") },
        { "CertificateFilter", new Message("TLS certificate|*.crt;*.cer;*.pem|All files|*.*", "TLS-certifikat|*.crt;*.cer;*.pem|Alle filer|*.*") },
        { "EnterUsername", new Message("Enter your email address or IMAP username.", "Indtast din mailadresse eller dit IMAP-brugernavn.") },
        { "AuthenticatorCode", new Message("Use the 6 digits on Google's page, then paste the 16-character app password here.", "Brug de 6 cifre på Googles side. Indsæt derefter appadgangskoden på 16 tegn her.") },
        { "GooglePasswordLength", new Message("The Google app password must have 16 characters. Create one using the link above.", "Google-appadgangskoden skal have 16 tegn. Opret den via linket ovenfor.") },
        { "EnterBridgeSettings", new Message("Enter the password from Bridge and select the certificate.", "Indtast adgangskoden fra Bridge, og vælg certifikatet.") },
        { "TestingConnection", new Message("Testing connection…", "Tester forbindelsen…") },
        { "ConnectionNotSaved", new Message("The connection was not saved.", "Forbindelsen blev ikke gemt.") },
        { "Customize", new Message("Customize popup", "Tilpas popup") },
        { "Width", new Message("Width", "Bredde") },
        { "Height", new Message("Height", "Højde") },
        { "TextSize", new Message("Text size", "Tekststørrelse") },
        { "Radius", new Message("Corner radius", "Hjørneradius") },
        { "BackgroundColor", new Message("Background color", "Baggrundsfarve") },
        { "AccentColor", new Message("Accent color", "Accentfarve") },
        { "PopupPreview", new Message("Live popup preview", "Livevisning af popup") },
        { "SaveDesign", new Message("Save design", "Gem design") },
        { "Cancel", new Message("Cancel", "Annuller") },
        { "Preview", new Message("Live preview", "Livevisning") },
        { "Background", new Message("Background", "Baggrund") },
        { "Accent", new Message("Accent", "Accent") },
        { "ResetDesign", new Message("Reset to default", "Gendan standard") },
        { "DismissPopup", new Message("Dismiss notification", "Luk notifikation") },
        { "StartupUnavailable", new Message("Windows startup settings could not be opened.", "Windows' indstillinger for opstart kunne ikke åbnes.") },
        { "Language", new Message("Language", "Sprog") },
        { "WindowsLanguage", new Message("Use Windows language", "Følg Windows") },
        { "ApplyLanguage", new Message("Restart MailPopup to apply the selected language.", "Genstart MailPopup for at anvende det valgte sprog.") },
        { "ProtonPreview", new Message("Proton Mail Bridge (preview)", "Proton Mail Bridge (prøvefunktion)") }
    };

    /// <summary>
    /// Looks up a text and formats it for the active language. activeLanguage is read once per
    /// call, so a concurrent Select cannot mix the two languages within one result.
    /// </summary>
    public static string T(string key, params object[] arguments) {
        // The indexer throws KeyNotFoundException for a key that is not in the table, so a
        // misspelt key fails at the call instead of yielding an empty text. A null key throws
        // ArgumentNullException.
        Message message = Messages[key];
        // Any value other than "da" yields English. Since Resolve only ever produces "da" or "en",
        // this is a two-way choice.
        string text = activeLanguage == "da" ? message.Danish : message.English;
        // With no arguments the text is returned as stored, so its placeholder braces stay
        // literal: T("UpdateVersion") gives "Version {0} is available.". With arguments,
        // string.Format fills them using CurrentCulture, which is the regional format setting and
        // not the UI culture that chose the language. For example, T("UpdateVersion", "2.1") with
        // Danish active gives "Ny version 2.1 er udkommet.". Passing fewer arguments than the
        // highest placeholder needs throws FormatException.
        return arguments.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, arguments);
    }
}
