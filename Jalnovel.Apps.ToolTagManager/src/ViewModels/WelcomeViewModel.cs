namespace Jalnovel.Apps.ToolTagManager.ViewModels
{
    using Jalnovel.Apps.ToolTagManager.Service;
    using Jalnovel.RFID.Driver;
    using Jalnovel.WPF.Core.ViewModels;
    using Jalnovel.WPF.Resources.Controls;
    using System;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;

    /// <summary>
    /// The ViewModel for the Welcome View Model
    /// </summary>
    /// <seealso cref="Jalnovel.WPF.Core.ViewModels.ViewModelBase" />
    /// <seealso cref="Jalnovel.Apps.ToolTagManager.ViewModels.IWelcomeViewModel" />
    internal class WelcomeViewModel : ViewModelBase, IWelcomeViewModel
    {
        /// <summary>
        /// The API manager
        /// </summary>
        private readonly IApiManager apiManager;

        /// <summary>
        /// The logger
        /// </summary>
        private readonly Serilog.ILogger logger;

        /// <summary>
        /// The page manager
        /// </summary>
        private readonly IPageManager pageManager;

        /// <summary>
        /// The tag manager
        /// </summary>
        private readonly ITagReaderContext tagManager;

        /// <summary>
        /// The tag status
        /// </summary>
        private bool cardStatus;

        /// <summary>
        /// The reader status
        /// </summary>
        private StatusBoxStatusName readerStatus;

        /// <summary>
        /// The tag status
        /// </summary>
        private StatusBoxStatusName tagStatus;

        /// <summary>
        /// Initializes a new instance of the <see cref="WelcomeViewModel"/> class.
        /// </summary>
        /// <param name="pageManager">The page manager.</param>
        /// <param name="tagReaderContext">The tag reader context.</param>
        /// <param name="apiManager">The API manager.</param>
        /// <param name="logger">The logger.</param>
        /// <exception cref="ArgumentNullException">pageManager argument is null - pageManager
        /// or
        /// tagReaderContext argument is null - tagReaderContext</exception>
        public WelcomeViewModel(IPageManager pageManager, ITagReaderContext tagReaderContext, IApiManager apiManager, Serilog.ILogger logger)
        {
            this.apiManager = apiManager ?? throw new ArgumentNullException(nameof(apiManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.pageManager = pageManager ?? throw new ArgumentNullException(nameof(pageManager));
            this.tagManager = tagReaderContext ?? throw new ArgumentNullException(nameof(tagReaderContext));
            // The subscription is dropped only when leaving through UploadTag, ViewTag or
            // LoadTools, so a fresh instance created while an earlier one still listens would mean
            // both receive card changes.
            this.tagManager.CardChanged += this.TagManager_TagChanged;

            // Runs once here so the status boxes show the current reader and tag state before any
            // card event arrives.
            this.UpdateReaderStatus();
        }

        /// <summary>
        /// Gets or sets a value indicating whether [card status].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [card status]; otherwise, <c>false</c>.
        /// </value>
        public bool CardStatus
        {
            get
            {
                return this.cardStatus;
            }

            set
            {
                this.cardStatus = value;
                this.OnPropertyChanged(nameof(this.CardStatus));
            }
        }

        /// <summary>
        /// Gets or sets the name of the card status box status.
        /// </summary>
        /// <value>
        /// The name of the card status box status.
        /// </value>
        public StatusBox CardStatusBox { get; set; }

        /// <summary>
        /// Gets or sets the reader status.
        /// </summary>
        /// <value>
        /// The reader status.
        /// </value>
        public StatusBoxStatusName ReaderStatus
        {
            get
            {
                return this.readerStatus;
            }

            set
            {
                this.readerStatus = value;
                this.OnPropertyChanged(nameof(this.ReaderStatus));
            }
        }

        /// <summary>
        /// Gets or sets the tag status.
        /// </summary>
        /// <value>
        /// The tag status.
        /// </value>
        public StatusBoxStatusName TagStatus
        {
            get
            {
                return this.tagStatus;
            }

            set
            {
                this.tagStatus = value;
                this.OnPropertyChanged(nameof(this.TagStatus));
            }
        }

        /// <summary>
        /// Gets the load tools command.
        /// </summary>
        /// <value>
        /// The load tools command.
        /// </value>
        public ICommand LoadToolsCommand => new Jalnovel.WPF.Core.DesignPattern.DelegateCommand(async () =>
        {
            //load tool tags
            var isAuthenticated = App.UserIsAuthenticated;

            // The loader page appears only for authenticated users, and the write page only
            // follows for them; unauthenticated users stay on this page while tools are
            // initialized.
            if (isAuthenticated)
            {
                this.tagManager.CardChanged -= this.TagManager_TagChanged;
                this.pageManager.ShowLoaderPage();
            }

            // Tools are fetched when none are loaded yet, and always for unauthenticated users, so
            // an already loaded list is reused only by an authenticated user.
            if (!this.apiManager.ToolList.Any() || !isAuthenticated)
            {
                // clear currently loaded tools
                if (this.apiManager.ToolList.Any())
                {
                    // Clears the existing list first so the server results are not appended to
                    // tools from an earlier load.
                    this.apiManager.ToolList.Clear();
                }
                // The login callback is passed through so the API manager can ask for credentials
                // during the fetch.
                await this.apiManager.InitializeToolsAsync(MainViewModel.RequestLogin);
            }

            if (isAuthenticated)
            {
                this.pageManager.ShowWriteTagsPage();
            }
        });

        /// <summary>
        /// Gets the tool tag template command.
        /// </summary>
        /// <value>
        /// The tool tag template command.
        /// </value>
        public ICommand ToolTagTemplateCommand => new Jalnovel.WPF.Core.DesignPattern.DelegateCommand(() => this.ToolTagTemplate());

        /// <summary>
        /// Gets the upload tag command.
        /// </summary>
        /// <value>
        /// The upload tag command.
        /// </value>
        public ICommand UploadTagCommand => new Jalnovel.WPF.Core.DesignPattern.DelegateCommand(() => this.UploadTag());

        /// <summary>
        /// Gets the view tag command.
        /// </summary>
        /// <value>
        /// The view tag command.
        /// </value>
        public ICommand ViewTagCommand => new Jalnovel.WPF.Core.DesignPattern.DelegateCommand(() => this.ViewTag());

        /// <summary>
        /// Gets the debug information.
        /// </summary>
        /// <returns>The debug information</returns>
        private string GetDebugInfo()
        {
            var returnText = $"Reader connected: {this.tagManager.ReaderDetected}\n\nTag connected: {this.tagManager.TagDetected}\n\n" +
                             $"Reader name: {this.tagManager.ReaderName}\n\n" +
                             $"Tag UID: {this.tagManager.TagUID}\n\n" +
                             $"Context established: {this.tagManager.ContextEstablished}\n\n";

            // TagData can be null when no tag has been read; BitConverter output looks like
            // "0A-FF-12", one pair per byte.
            var tagDataString = this.tagManager.TagData == null ? string.Empty : System.BitConverter.ToString(this.tagManager.TagData);

            return returnText + $"Tag Data: {tagDataString}\n\n";
        }

        #region Event handlers

        /// <summary>
        /// Handles the TagChanged event of the TagManager control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void TagManager_TagChanged(object sender, EventArgs e)
        {
            // CardChanged may be raised off the UI thread, so the status update is marshalled to
            // the dispatcher before the bound properties change.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new TagChangedDelegate(this.UpdateReaderStatus));
        }

        #endregion Event handlers

        /// <summary>
        /// Downloads the tool tag template.
        /// </summary>
        private void ToolTagTemplate()
        {
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                OverwritePrompt = true,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                FileName = $"TooltagProgrammingTemplate",
                DefaultExt = ".xls",
                Filter = "Excel Files|*.xls;*.xlsx",
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    var filename = saveFileDialog.FileName;

                    // The template is read from the Templates folder beside the executable, not
                    // from the working directory, so the tool works however it is launched.
                    var template = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates/TooltagProgrammingTemplate.xls"));
                    // Overwrite is true because the dialog has already asked the user to confirm
                    // replacing an existing file.
                    template.CopyTo(filename, true);
                }
                catch (Exception ex)
                {
                    this.logger.Error("An exception has occurred: " + ex.ToString());
                    var text = $"Error: {ex.Message}\n\nFile path: {AppDomain.CurrentDomain.BaseDirectory}";
                    var window = new MessageWindow("ERROR", "Error saving the template", text, MessageType.Error);
                    window.ShowDialog();
                    // Rethrows after the user has seen the message, so the failure still reaches
                    // any outer handler.
                    throw;
                }
            }
        }

        /// <summary>
        /// Updates the reader and tag status.
        /// </summary>
        private void UpdateReaderStatus()
        {
            ReaderStatus = this.tagManager.ReaderDetected ? StatusBoxStatusName.Positive : StatusBoxStatusName.Negative;
            TagStatus = this.tagManager.TagDetected ? StatusBoxStatusName.Positive : StatusBoxStatusName.Negative;
        }

        /// <summary>
        /// Uploads the tags.
        /// </summary>
        private void UploadTag()
        {
            // Unsubscribes before moving on so this page stops updating status once it is no
            // longer shown.
            this.tagManager.CardChanged -= this.TagManager_TagChanged;
            this.pageManager.ShowWriteTagsPage();
        }

        /// <summary>
        /// Views the tag.
        /// </summary>
        private void ViewTag()
        {
            // Same as UploadTag: unsubscribes before switching pages.
            this.tagManager.CardChanged -= this.TagManager_TagChanged;
            this.pageManager.ShowUpdateTagPage();
        }

        /// <summary>
        /// Delegate used for tag change dispatching
        /// </summary>
        private delegate void TagChangedDelegate();
    }
}
