/*
 * Builds a help window that shows five tabbed pages of fixed guide text, plus buttons that either
 * close it or call the account and mods actions supplied by the caller. The constructor fills a
 * layout from ClientViews, adding each page through Add, then places the tabs and a row of action
 * buttons beneath it. Add keeps each page's text wrapped to the page width as the page resizes. A
 * six-value ServerSort enum is also declared here.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
namespace RalriFen.Launcher {
    /// <summary>
    /// No explicit values are given, so the members are numbered 0 to 5 in declaration order, from
    /// Server = 0 to Status = 5.
    /// </summary>
    public enum ServerSort { Server, Location, Map, Game, Players, Status }
    internal sealed class HowToPlayForm : Form {
    /// <summary>
    /// Either callback may be null. The matching button is still shown, but clicking it then does
    /// nothing.
    /// </summary>
    public HowToPlayForm(Action account, Action mods) {
        ClientViews.Style(this, "How to play", new Size(880, 620));
        // The returned layout is filled by cell: the tabs go in column 0, row 1 and the button row
        // goes in column 0, row 2.
        var layout = ClientViews.Layout(this, "Back to the battlefield", "Everything you need to get playing, available inside the client.");
        // Multiline lets the five tab headers wrap onto extra rows when the window is too narrow
        // to fit them on one line.
        var tabs = new TabControl { Dock = DockStyle.Fill, Multiline = true };
        // Pages appear in the order of these calls, so this one is the first tab.
        Add(tabs, "Get started", "1. FIND YOUR GAME\n\nUse your installed Battlefield 2, updated to version 1.5. In Settings, choose BF2.exe. The client remembers this location.\n\n2. SIGN IN\n\nOpen Account to sign in or create a DALSAVO account. Your clan tag is configured separately in BF2. Remembering your password is optional.\n\n3. CHOOSE YOUR BATTLE\n\nUse the game, location and search filters. Click a column heading to sort; the initial list puts the most populated servers first. Locations are added automatically as the network grows.\n\n4. PLAY\n\nSelect a server and press Play. The client selects its mod and starts BF2 with your account and server. If the mod is missing, the Mods library opens first. Close BF2 before switching mods or starting a different server.");
        Add(tabs, "Mods", "MANAGE YOUR INSTALLATION\n\nOpen Mods to detect installed mods, download supported packages and remove add-on mods you no longer want. A folder is marked Installed only when the required files exist. The base game cannot be uninstalled through the client.\n\nDownloads are checked against the package hash before installation. Installation is staged so a failed or cancelled download does not replace a working mod. Some packages require your own base-game or expansion assets.\n\nWindows may request permission when your game is installed in a protected folder. Close BF2 before installing or removing mods. Custom mods can be detected too; package availability is shown in the library.");
        // The doubled ampersand in the tab title is there so the header shows a single literal
        // ampersand.
        Add(tabs, "Accounts && recovery", "YOUR ACCOUNT\n\nSign in through Account. The client verifies your name and password with DALSAVO before accepting the sign-in. Signup, sign-in and recovery forms work here without opening the website.\n\nFORGOT YOUR PASSWORD?\n\nOpen Password recovery and enter your registered email. Open the email to find your reset link, then paste it into the Set password tab. It expires after 30 minutes and works once. Resetting signs out previous game sessions.\n\nIMPORTED ACCOUNTS\n\nIf an account was created by the network through a player import, email support@gamenetwork.example with the player name so ownership can be checked. Never send a password. A player who registered themselves can use normal email recovery even if historical stats were imported.");
        Add(tabs, "Stats && servers", "YOUR SERVICE RECORD\n\nPlayer stats includes the leaderboard, partial-name search, career totals, teamwork, kits, maps, weapons, vehicles, awards, unlocks and recent servers. Choose My stats for the signed-in account. Double-click another player to view their record. Stats normally update after a completed ranked round.\n\nTHE SERVER LIST\n\nCounts are reported by the server and may include bots. Co-op servers use AI teammates and opponents. Choose a nearby location for lower network delay. Map size and player slots are separate; a small map can still support 64 slots.\n\nGLOBAL EVENTS\n\nActive events can multiply eligible scores, recorded time and gameplay counters. Kills and deaths always remain 1×. Server messages announce the event.\n\nRECENT SERVERS\n\nHistory records verified joins and completed rounds. Older joins may not be available. An account with no DALSAVO rounds says it has not played on this network yet.");
        Add(tabs, "Updates && privacy", "CLIENT UPDATES\n\nThe client checks for updates at startup and periodically. Use Check updates to check immediately. Release metadata is signed; the downloaded executable must match its recorded size and SHA-256 hash before replacement. A previous copy is retained for rollback.\n\nWHAT THE CLIENT DOES\n\nIt reads the server and mod catalogs over HTTPS, manages selected add-on mod folders, and launches your installed BF2 using the supplied network runtime. The runtime redirects BF2's old online services for that running game. This is part of how DALSAVO login and unlocks work.\n\nIt does not change the Windows hosts file or replace your installed BF2.exe. It can save game settings and, if you choose Remember sign-in, encrypt your password for your Windows account.\n\nPasswords go only to DALSAVO over HTTPS for client account actions. Player statistics are public. Signing out clears remembered launcher credentials; a game already open keeps its existing session.\n\nCENTRAL SERVICE OUTAGE\n\nThe network has a UK standby. Remote game servers can reroute central services, while games physically hosted on an unavailable machine cannot continue there. Short interruptions may be recovered, but uninterrupted play is not guaranteed.");
        layout.Controls.Add(tabs, 0, 1);
        var links = ClientViews.Actions();
        // The lambdas read the constructor's callbacks when a button is clicked, so the form holds
        // these delegates for as long as it is open.
        links.Controls.Add(Theme.Button("Open Account", (_, __) => { if (account != null) account(); }, true));
        links.Controls.Add(Theme.Button("Open Mods", (_, __) => { if (mods != null) mods(); }, false));
        // Making this button the CancelButton lets the Escape key close the window, the same as
        // clicking Close.
        var close = Theme.Button("Close", (_, __) => Close(), false); links.Controls.Add(close); CancelButton = close;
        layout.Controls.Add(links, 0, 2);
    }
    /// <summary>
    /// Wraps one block of text in a scrollable tab page and appends it to the given tab control.
    /// </summary>
    void Add(TabControl tabs, string name, string text) {
        // AutoScroll adds scroll bars when the wrapped text is taller than the visible page.
        var page = new TabPage(name) { BackColor = Theme.Surface, Padding = new Padding(18), AutoScroll = true };
        var content = Theme.Label(text, 11, Theme.Text);
        // The label starts at the same 18-pixel offset as the page padding.
        content.Location = new Point(18, 18);
        content.Margin = new Padding(0, 0, 0, 24);
        page.Controls.Add(content);
        // The width cap makes the text wrap inside the page, and the height of 0 leaves the height
        // uncapped. The cap is the page's client width minus 58, but never less than 200. For
        // example, an 800-pixel page gives a 742-pixel cap, while a 220-pixel page gives 162,
        // which is raised to 200. Until the page first raises Resize, no cap is set.
        page.Resize += delegate { content.MaximumSize = new Size(Math.Max(200, page.ClientSize.Width - 58), 0); };
        // Adding the page to the control's TabPages makes it the last tab shown.
        tabs.TabPages.Add(page);
    }
}
}
