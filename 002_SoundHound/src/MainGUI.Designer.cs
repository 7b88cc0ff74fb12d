using System.Drawing;
using System.Windows.Forms;

namespace SoundHound
{
    public partial class MainGUI
    {
        private System.ComponentModel.IContainer components = null;

        private MenuStrip menuStrip;
        private ToolStripMenuItem tracksMenuItem;
        private ToolStripMenuItem getLatestMenuItem;
        private ToolStripMenuItem storeChartsMenuItem;
        private ToolStripMenuItem preloadMenuItem;
        private ToolStripMenuItem exitMenuItem;
        private FlowLayoutPanel playerPanel;
        private Button playButton;
        private Button previousButton;
        private Button nextButton;
        private Button nextArtistButton;
        private Button nextLabelButton;
        private Button skipButton;
        private CheckBox fastListenCheckBox;
        private Button addToShortlistButton;
        private Button autoSyncButton;
        private PictureBox localChangesPictureBox;
        private TabControl trackListsTabControl;
        private TabPage playlistTabPage;
        private TabPage shortlistTabPage;
        private ListView playlistListView;
        private ListView shortlistListView;
        private Panel jobPanel;
        private Label jobLabel;
        private ProgressBar jobProgressBar;
        private Button cancelJobButton;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel notificationLabel;
        private ToolStripStatusLabel accountLabel;
        private ToolStripStatusLabel messagesLabel;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.menuStrip = new MenuStrip();
            this.tracksMenuItem = new ToolStripMenuItem("&Tracks");
            this.getLatestMenuItem = new ToolStripMenuItem("Get &latest");
            this.storeChartsMenuItem = new ToolStripMenuItem("Store &charts");
            this.preloadMenuItem = new ToolStripMenuItem("&Preload tracks");
            this.exitMenuItem = new ToolStripMenuItem("E&xit");
            this.playerPanel = new FlowLayoutPanel();
            this.playButton = new Button();
            this.previousButton = new Button();
            this.nextButton = new Button();
            this.nextArtistButton = new Button();
            this.nextLabelButton = new Button();
            this.skipButton = new Button();
            this.fastListenCheckBox = new CheckBox();
            this.addToShortlistButton = new Button();
            this.autoSyncButton = new Button();
            this.localChangesPictureBox = new PictureBox();
            this.trackListsTabControl = new TabControl();
            this.playlistTabPage = new TabPage("Playlist");
            this.shortlistTabPage = new TabPage("Shortlist");
            this.playlistListView = new ListView();
            this.shortlistListView = new ListView();
            this.jobPanel = new Panel();
            this.jobLabel = new Label();
            this.jobProgressBar = new ProgressBar();
            this.cancelJobButton = new Button();
            this.statusStrip = new StatusStrip();
            this.notificationLabel = new ToolStripStatusLabel();
            this.accountLabel = new ToolStripStatusLabel();
            this.messagesLabel = new ToolStripStatusLabel();

            // menu
            this.getLatestMenuItem.Name = "getLatestMenuItem";
            this.storeChartsMenuItem.Name = "storeChartsMenuItem";
            this.preloadMenuItem.Name = "preloadMenuItem";
            this.tracksMenuItem.DropDownItems.AddRange(new ToolStripItem[]
            {
                this.getLatestMenuItem, this.storeChartsMenuItem, this.preloadMenuItem, new ToolStripSeparator(), this.exitMenuItem
            });
            this.storeChartsMenuItem.DropDownItems.Add(new ToolStripMenuItem("(loading)"));
            this.getLatestMenuItem.Click += this.GetLatestMenuItemClick;
            this.storeChartsMenuItem.DropDownOpening += this.StoreChartsMenuItemDropDownOpening;
            this.preloadMenuItem.Click += this.PreloadMenuItemClick;
            this.exitMenuItem.Click += this.ExitMenuItemClick;
            this.menuStrip.Items.Add(this.tracksMenuItem);

            // player controls, auto-sync, account and messages
            this.playerPanel.Dock = DockStyle.Top;
            this.playerPanel.Height = 36;
            this.playerPanel.Padding = new Padding(2);
            SetUpButton(this.playButton, "playButton", "Play", this.PlayButtonClick);
            SetUpButton(this.previousButton, "previousButton", "Previous", this.PreviousButtonClick);
            SetUpButton(this.nextButton, "nextButton", "Next", this.NextButtonClick);
            SetUpButton(this.nextArtistButton, "nextArtistButton", "Next artist", this.NextArtistButtonClick);
            SetUpButton(this.nextLabelButton, "nextLabelButton", "Next label", this.NextLabelButtonClick);
            SetUpButton(this.skipButton, "skipButton", "Skip", this.SkipButtonClick);
            this.fastListenCheckBox.Name = "fastListenCheckBox";
            this.fastListenCheckBox.Text = "Fast listen";
            this.fastListenCheckBox.Appearance = Appearance.Button;
            this.fastListenCheckBox.AutoSize = true;
            this.fastListenCheckBox.CheckedChanged += this.FastListenCheckBoxCheckedChanged;
            SetUpButton(this.addToShortlistButton, "addToShortlistButton", "Add to shortlist", this.AddToShortlistButtonClick);
            SetUpButton(this.autoSyncButton, "autoSyncButton", "Auto-sync", this.AutoSyncButtonClick);
            this.autoSyncButton.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.localChangesPictureBox.Name = "localChangesPictureBox";
            this.localChangesPictureBox.Size = new Size(24, 24);
            this.localChangesPictureBox.Margin = new Padding(3, 5, 3, 3);
            this.playerPanel.Controls.AddRange(new Control[]
            {
                this.playButton, this.previousButton, this.nextButton, this.nextArtistButton, this.nextLabelButton,
                this.skipButton, this.fastListenCheckBox, this.addToShortlistButton, this.autoSyncButton,
                this.localChangesPictureBox
            });

            // the two lists
            SetUpTrackListView(this.playlistListView, "playlistListView");
            SetUpTrackListView(this.shortlistListView, "shortlistListView");
            this.playlistTabPage.Name = "playlistTabPage";
            this.shortlistTabPage.Name = "shortlistTabPage";
            this.playlistTabPage.Controls.Add(this.playlistListView);
            this.shortlistTabPage.Controls.Add(this.shortlistListView);
            this.trackListsTabControl.Name = "trackListsTabControl";
            this.trackListsTabControl.Dock = DockStyle.Fill;
            this.trackListsTabControl.TabPages.Add(this.playlistTabPage);
            this.trackListsTabControl.TabPages.Add(this.shortlistTabPage);
            this.trackListsTabControl.SelectedIndexChanged += this.TrackListsTabControlSelectedIndexChanged;

            // the job frame
            this.jobPanel.Dock = DockStyle.Bottom;
            this.jobPanel.Height = 30;
            this.jobLabel.Name = "jobLabel";
            this.jobLabel.SetBounds(6, 7, 300, 18);
            this.jobProgressBar.Name = "jobProgressBar";
            this.jobProgressBar.SetBounds(310, 5, 300, 20);
            this.cancelJobButton.Name = "cancelJobButton";
            this.cancelJobButton.Text = "Cancel";
            this.cancelJobButton.SetBounds(616, 3, 75, 24);
            this.cancelJobButton.Visible = false;
            this.cancelJobButton.Click += this.CancelJobButtonClick;
            this.jobPanel.Controls.AddRange(new Control[] { this.jobLabel, this.jobProgressBar, this.cancelJobButton });

            // notifications, account and unread messages
            this.notificationLabel.Name = "notificationLabel";
            this.notificationLabel.Spring = true;
            this.notificationLabel.TextAlign = ContentAlignment.MiddleLeft;
            this.accountLabel.Name = "accountLabel";
            this.messagesLabel.Name = "messagesLabel";
            this.statusStrip.Items.AddRange(new ToolStripItem[] { this.notificationLabel, this.accountLabel, this.messagesLabel });

            // the window
            this.Name = "MainGUI";
            this.Text = "Trackhunter";
            this.ClientSize = new Size(1000, 600);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Controls.Add(this.trackListsTabControl);
            this.Controls.Add(this.playerPanel);
            this.Controls.Add(this.jobPanel);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.menuStrip);
            this.MainMenuStrip = this.menuStrip;
            this.Shown += this.MainGUIShown;
            this.FormClosing += this.MainGUIFormClosing;
        }

        private static void SetUpButton(Button button, string name, string text, System.EventHandler click)
        {
            button.Name = name;
            button.Text = text;
            button.AutoSize = true;
            button.Click += click;
        }

        private void SetUpTrackListView(ListView listView, string name)
        {
            listView.Name = name;
            listView.Dock = DockStyle.Fill;
            listView.View = View.Details;
            listView.FullRowSelect = true;
            listView.HideSelection = false;
            listView.Columns.Add("Status", 70);
            listView.Columns.Add("Artist", 160);
            listView.Columns.Add("Title", 200);
            listView.Columns.Add("Remixer", 110);
            listView.Columns.Add("Label", 120);
            listView.Columns.Add("Genres", 100);
            listView.Columns.Add("Released", 80);
            listView.Columns.Add("BPM", 45);
            listView.Columns.Add("Cheapest", 90);
            listView.DoubleClick += this.PlayButtonClick;
        }
    }
}
