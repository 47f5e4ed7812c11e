namespace Jalnovel.Apps.ToolTagManager.ViewModels
{
    using ExcelDataReader;
    using Jalnovel.Apps.ToolTagManager.Models;
    using Jalnovel.Apps.ToolTagManager.Service;
    using Jalnovel.Apps.ToolTagManager.Utils;
    using Jalnovel.RFID.Driver;
    using Jalnovel.WPF.Core.ViewModels;
    using Jalnovel.WPF.Resources.Controls;
    using Jalnovel.WPF.Service.Models;
    using System;
    using System.Collections.ObjectModel;
    using System.Data;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;

    /// <summary>
    /// The ViewModel for the Write Tags View Model
    /// </summary>
    /// <seealso cref="Jalnovel.WPF.Core.ViewModels.ViewModelBase" />
    /// <seealso cref="Jalnovel.Apps.ToolTagManager.ViewModels.IWriteTagsViewModel" />
    public class WriteTagsViewModel : ViewModelBase, IWriteTagsViewModel
    {
        /// <summary>
        /// Length of tag data
        /// </summary>
        private static readonly int tagDataLength = 112;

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
        /// The customer list selected item
        /// </summary>
        private Customer customerListSelectedItem;

        /// <summary>
        /// The customer selector list visibility
        /// </summary>
        private Visibility customerSelectorListVisibility = Visibility.Collapsed;

        /// <summary>
        /// The download tools button visibility
        /// </summary>
        private Visibility downloadToolsButtonVisibility = Visibility.Collapsed;

        /// <summary>
        /// The grid selected item
        /// </summary>
        private object gridSelectedItem;

        /// <summary>
        /// The group list selected item
        /// </summary>
        private Group groupListSelectedItem;

        /// <summary>
        /// The group selector list visibility
        /// </summary>
        private Visibility groupSelectorListVisibility = Visibility.Collapsed;

        /// <summary>
        /// The filter text
        /// </summary>
        private string filterText;

        /// <summary>
        /// The reseller list selected item
        /// </summary>
        private Reseller resellerListSelectedItem;

        /// <summary>
        /// The reseller selector list visibility
        /// </summary>
        private Visibility resellerSelectorListVisibility = Visibility.Collapsed;

        /// <summary>
        /// The tag status
        /// </summary>
        private StatusBoxStatusName tagStatus = StatusBoxStatusName.Default;

        /// <summary>
        /// Initializes a new instance of the <see cref="WriteTagsViewModel"/> class.
        /// </summary>
        /// <param name="pageManager">The page manager.</param>
        /// <param name="tagReaderContext">The tag reader context.</param>
        /// <param name="apiManager">The API manager.</param>
        /// <param name="logger">The logger.</param>
        /// <exception cref="ArgumentNullException">please insert valid apiManager, pageManager or tagReaderContext</exception>
        public WriteTagsViewModel(IPageManager pageManager, ITagReaderContext tagReaderContext, IApiManager apiManager, Serilog.ILogger logger)
        {
            this.apiManager = apiManager ?? throw new ArgumentNullException(nameof(apiManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.pageManager = pageManager ?? throw new ArgumentNullException(nameof(pageManager));
            this.tagManager = tagReaderContext ?? throw new ArgumentNullException(nameof(tagReaderContext));
            this.tagManager.CardChanged += this.TagManager_TagChanged;

            this.Initialize(apiManager);
        }

        /// <summary>
        /// Initializes the widnow according to the specified API manager.
        /// </summary>
        /// <param name="apiManager">The API manager.</param>
        private void Initialize(IApiManager apiManager)
        {
            this.SetDropDownBoxesVisibility();

            // Restores the reseller and customer chosen on a previous visit; SingleOrDefault gives
            // null when the stored ID has no match and throws if two entries share it.
            this.resellerListSelectedItem = this.apiManager.ResellerSelectList.SingleOrDefault(r => r.ResellerId == apiManager.ResellerID);
            this.customerListSelectedItem = this.apiManager.CustomerSelectList.SingleOrDefault(c => c.CustomerId == apiManager.CustomerID);

            // Sets TagStatus from Default to the real state before any card event.
            this.UpdateTagStatus();
        }

        /// <summary>
        /// Sets the drop down boxes visibility.
        /// </summary>
        private void SetDropDownBoxesVisibility()
        {
            // The selectors show only with more than two entries, so lists of zero to two entries
            // stay hidden; the reseller selector is Hidden rather than Collapsed, keeping its
            // layout space.
            this.CustomerSelectorListVisibility = this.CustomerList.Count > 2 ? Visibility.Visible : Visibility.Collapsed;
            this.GroupSelectorListVisibility = this.GroupList.Count > 2 ? Visibility.Visible : Visibility.Collapsed;
            this.ResellerSelectorListVisibility = this.apiManager.ResellerSelectList.Count > 2 ? Visibility.Visible : Visibility.Hidden;
            this.DownloadToolsButtonVisibility = App.UserIsAuthenticated ? Visibility.Visible : Visibility.Collapsed;
        }

        #region Properties

        /// <summary>
        /// Gets the customer list.
        /// </summary>
        /// <value>
        /// The customer list.
        /// </value>
        public ObservableCollection<Customer> CustomerList => this.apiManager.CustomerSelectList;

        /// <summary>
        /// Gets or sets the customer list selected item.
        /// </summary>
        /// <value>
        /// The customer list selected item.
        /// </value>
        public Customer CustomerListSelectedItem
        {
            get
            {
                // Falls back lazily to the stored CustomerID, so a null selection is looked up
                // again on each read until a match exists.
                if (this.customerListSelectedItem == null)
                {
                    this.customerListSelectedItem = this.apiManager.CustomerSelectList.SingleOrDefault(c => c.CustomerId == this.apiManager.CustomerID);
                }

                return this.customerListSelectedItem;
            }

            set
            {
                if (this.customerListSelectedItem != value)
                {
                    this.customerListSelectedItem = value;
                    // A null selection stores customer ID 0, which CustomerSelectionChanged and
                    // RefreshAsync treat as no customer.
                    this.apiManager.CustomerID = value != null ? value.CustomerId : 0;
                    this.OnPropertyChanged(nameof(this.CustomerListSelectedItem));
                }
            }
        }

        /// <summary>
        /// Gets or sets the download tools button visibility.
        /// </summary>
        /// <value>
        /// The download tools button visibility.
        /// </value>
        public Visibility DownloadToolsButtonVisibility
        {
            get
            {
                return this.downloadToolsButtonVisibility;
            }

            set
            {
                this.downloadToolsButtonVisibility = value;
                this.OnPropertyChanged(nameof(this.DownloadToolsButtonVisibility));
            }
        }

        /// <summary>
        /// Gets or sets the customer selector list visibility.
        /// </summary>
        /// <value>
        /// The customer selector list visibility.
        /// </value>
        public Visibility CustomerSelectorListVisibility
        {
            get
            {
                return this.customerSelectorListVisibility;
            }

            set
            {
                this.customerSelectorListVisibility = value;
                this.OnPropertyChanged(nameof(this.CustomerSelectorListVisibility));
            }
        }

        /// <summary>
        /// Gets or sets the grid selected item.
        /// </summary>
        /// <value>
        /// The grid selected item.
        /// </value>
        public object GridSelectedItem
        {
            get
            {
                return this.gridSelectedItem;
            }

            set
            {
                this.gridSelectedItem = value;
                this.OnPropertyChanged(nameof(this.GridSelectedItem));
            }
        }

        /// <summary>
        /// Gets or sets the group list selected item.
        /// </summary>
        /// <value>
        /// The group list selected item.
        /// </value>
        public Group GroupListSelectedItem
        {
            get
            {
                if (this.groupListSelectedItem == null)
                {
                    // With no stored group the first entry is chosen, or null when the list is
                    // empty.
                    this.groupListSelectedItem = this.apiManager.Group ?? this.apiManager.GroupSelectList.FirstOrDefault();
                }

                return this.groupListSelectedItem;
            }

            set
            {
                if (this.groupListSelectedItem != value)
                {
                    this.groupListSelectedItem = value;
                    // Writing the group back to the API manager keeps it across page changes.
                    this.apiManager.Group = value;
                    this.OnPropertyChanged(nameof(this.GroupListSelectedItem));
                }
            }
        }

        /// <summary>
        /// Gets or sets the filter text.
        /// </summary>
        /// <value>
        /// The filter text.
        /// </value>
        public string FilterText
        {
            get
            {
                if (this.filterText == null)
                {
                    // A null field re-reads the stored filter on every get, so setting FilterText
                    // to null picks up the API manager's value.
                    this.filterText = this.apiManager.FilterText;
                }

                return this.filterText;
            }

            set
            {
                if (this.filterText != value)
                {
                    this.filterText = value;
                    this.apiManager.FilterText = value;
                    this.OnPropertyChanged(nameof(this.FilterText));
                    // Filtering runs only when the text actually changes.
                    this.ToolFilterTextChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the group selector list visibility.
        /// </summary>
        /// <value>
        /// The group selector list visibility.
        /// </value>
        public Visibility GroupSelectorListVisibility
        {
            get
            {
                return this.groupSelectorListVisibility;
            }

            set
            {
                this.groupSelectorListVisibility = value;
                this.OnPropertyChanged(nameof(this.GroupSelectorListVisibility));
            }
        }

        /// <summary>
        /// Gets the group list.
        /// </summary>
        /// <value>
        /// The group list.
        /// </value>
        public ObservableCollection<Group> GroupList => this.apiManager.GroupSelectList;

        /// <summary>
        /// Gets the reseller list.
        /// </summary>
        /// <value>
        /// The reseller list.
        /// </value>
        public ObservableCollection<Reseller> ResellerList => this.apiManager.ResellerSelectList;

        /// <summary>
        /// Gets or sets the reseller list selected item.
        /// </summary>
        /// <value>
        /// The reseller list selected item.
        /// </value>
        public Reseller ResellerListSelectedItem
        {
            get
            {
                return this.resellerListSelectedItem;
            }

            set
            {
                if (this.resellerListSelectedItem != value)
                {
                    this.resellerListSelectedItem = value;
                    // A null value would throw here because ResellerId is read without a check.
                    this.apiManager.ResellerID = value.ResellerId;
                    this.OnPropertyChanged(nameof(this.ResellerListSelectedItem));
                }
            }
        }

        /// <summary>
        /// Gets or sets the reseller selector list visibility.
        /// </summary>
        /// <value>
        /// The reseller selector list visibility.
        /// </value>
        public Visibility ResellerSelectorListVisibility
        {
            get
            {
                return this.resellerSelectorListVisibility;
            }

            set
            {
                this.resellerSelectorListVisibility = value;
                this.OnPropertyChanged(nameof(this.ResellerSelectorListVisibility));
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
        /// Gets the tool list.
        /// </summary>
        /// <value>
        /// The tool list.
        /// </value>
        public ObservableCollection<ExtendedToolTag> ToolList => this.apiManager.ToolList;

        #endregion Properties

        #region Commands

        /// <summary>
        /// Gets the back command.
        /// </summary>
        /// <value>
        /// The back command.
        /// </value>
        public ICommand BackCommand => new Jalnovel.WPF.Core.DesignPattern.DelegateCommand(() => this.Back());

        /// <summary>
        /// Gets the customer selection changed command.
        /// </summary>
        /// <value>
        /// The customer selection changed command.
        /// </value>
        public ICommand CustomerSelectionChangedCommand => new Jalnovel.WPF.Core.DesignPattern.DelegateCommand(async () => await this.CustomerSelectionChanged());

        /// <summary>
        /// Gets the group selection changed command.
        /// </summary>
        /// <value>
        /// The group selection changed command.
        /// </value>
        public ICommand GroupSelectionChangedCommand => new Jalnovel.WPF.Core.DesignPattern.DelegateCommand(() => this.GroupSelectionChanged());

        /// <summary>
        /// Gets the load command.
        /// </summary>
        /// <value>
        /// The load command.
        /// </value>
        public ICommand LoadCommand => new Jalnovel.WPF.Core.DesignPattern.DelegateCommand(() => this.Load());

        /// <summary>
        /// Gets the refresh command.
        /// </summary>
        /// <value>
        /// The refresh command.
        /// </value>
        public ICommand RefreshCommand => new Jalnovel.WPF.Core.DesignPattern.DelegateCommand(async () => await this.RefreshAsync());

        /// <summary>
        /// Gets the reseller selection changed command.
        /// </summary>
        /// <value>
        /// The reseller selection changed command.
        /// </value>
        public ICommand ResellerSelectionChangedCommand => new Jalnovel.WPF.Core.DesignPattern.DelegateCommand(async () => await this.ResellerSelectionChangedAsync());

        /// <summary>
        /// Gets the write tag command.
        /// </summary>
        /// <value>
        /// The write tag command.
        /// </value>
        public ICommand WriteTagCommand => new Jalnovel.WPF.Core.DesignPattern.DelegateCommand(() => this.WriteTag());

        #endregion Commands

        /// <summary>
        /// Returns to the welcome window and ensures the correct page is opened
        /// </summary>
        private void Back()
        {
            this.pageManager.ShowWelcomePage();
        }

        /// <summary>
        /// Customers selection changed.
        /// </summary>
        /// <returns>The task</returns>
        private async Task CustomerSelectionChanged()
        {
            // Customer ID 0 means no customer, so the list is just emptied without a server call.
            if (this.CustomerListSelectedItem == null || this.CustomerListSelectedItem.CustomerId == 0)
            {
                this.ToolList.Clear();
                return;
            }

            this.ToolList.Clear();

            this.pageManager.ShowLoaderPage();
            await this.apiManager.InitializeToolsAsync(MainViewModel.RequestLogin);
            this.pageManager.ShowWriteTagsPage();

            this.SetDropDownBoxesVisibility();

            // Resets the filter after the reload so the new tools are not hidden by the old filter
            // text.
            this.FilterText = null;
        }

        /// <summary>
        /// Groups selection changed.
        /// </summary>
        private void GroupSelectionChanged()
        {
            this.pageManager.ShowLoaderPage();
            // Uses the backing fields, so a group that was only defaulted by the getter and never
            // read is not applied.
            this.apiManager.PopulateFilteredToolList(this.filterText, this.groupListSelectedItem);
            this.pageManager.ShowWriteTagsPage();
            this.SetDropDownBoxesVisibility();
        }

        /// <summary>
        /// Sets the filtered tool list.
        /// </summary>
        private void ToolFilterTextChanged()
        {
            this.apiManager.PopulateFilteredToolList(this.filterText, this.groupListSelectedItem);
        }

        /// <summary>
        /// Gets the excel reader.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="fileStream">The file stream.</param>
        /// <returns>The Excel reader</returns>
        private IExcelDataReader GetExcelReader(string filePath, FileStream fileStream)
        {
            // Only ".xlsx" selects the OpenXml reader; every other path, including upper-case
            // extensions, uses the binary reader.
            return filePath.EndsWith(".xlsx") ? ExcelReaderFactory.CreateOpenXmlReader(fileStream) : ExcelReaderFactory.CreateBinaryReader(fileStream);
        }

        /// <summary>
        /// Prompts the user to select a file to load from the file system.
        /// </summary>
        private void Load()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Excel Files|*.xls;*.xlsx|CSV files (*.csv)|*.csv",
                Multiselect = false
            };

            var result = dlg.ShowDialog();

            if (result.HasValue && result.Value)
            {
                this.TryProcessFile(dlg.FileName);
            }
        }

        /// <summary>
        /// Loads the tools from the specified CSV file
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="fs">The filesteam.</param>
        /// <returns>Whether the CSV file was processed succesfully</returns>
        private bool ProcessCsv(string filePath, FileStream fs)
        {
            using (var reader = new StreamReader(fs))
            {
                try
                {
                    // get rid of column headings
                    reader.ReadLine();
                }
                catch (Exception ex)
                {
                    this.logger.Error("An exception has occurred: " + ex.ToString());
                    this.ShowError("No data in the specified file", string.Empty);
                    return false;
                }

                while (!reader.EndOfStream)
                {
                    // Each row holds 3 leading columns followed by exactly 112 byte values; fields
                    // 3 to 114 fill the buffer, so a shorter row throws IndexOutOfRangeException
                    // and a value above 255 throws OverflowException.
                    var tagData = reader.ReadLine().Split(',');

                    var byteArray = new byte[tagDataLength];

                    for (var i = 0; i < tagDataLength; i++)
                    {
                        // Convert.ToByte parses decimal text, so "255" gives 0xFF.
                        byteArray[i] = Convert.ToByte(tagData[i + 3]);
                    }

                    var tag = new ExtendedToolTag();
                    TagConvertor.PopulateTag(tag, byteArray);

                    this.apiManager.AddLocallyLoadedTool(tag);
                }
            }

            return true;
        }

        /// <summary>
        /// Parses the specified value from the specified column in the specified DataRow if it exists
        /// </summary>
        /// <typeparam name="T">Object type of the value to return</typeparam>
        /// <param name="row">The row.</param>
        /// <param name="columnName">Name of the column.</param>
        /// <returns>The object from the specified column name in the specified row</returns>
        private T Parse<T>(DataRow row, string columnName)
        {
            T result = default(T);

            // A missing column or a null cell yields default(T): null for string, 0 for double.
            if (row.Table.Columns.Contains(columnName) && !row.IsNull(columnName))
            {
                // Converted, so a numeric cell gives its text for a string column; the underlying
                // type is used for a nullable T.
                result = (T)Convert.ChangeType(row[columnName], Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
            }

            return result;
        }

        /// <summary>
        /// Loads the tools from the specified Excel file
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="fs">The filesteam.</param>
        private void ProcessSpreadsheet(string filePath, FileStream fs)
        {
            using (var reader = ExcelReaderFactory.CreateReader(fs))
            {
                var result = reader.AsDataSet(new ExcelDataSetConfiguration()
                {
                    ConfigureDataTable = (_) => new ExcelDataTableConfiguration()
                    {
                        UseHeaderRow = true,
                        FilterRow = (rowReader) => rowReader.RowHeight > 0
                    }
                });

                var dataRows = result.Tables[0].Rows;

                foreach (DataRow dataRow in dataRows)
                {
                    var localTag = new ExtendedToolTag
                    {
                        ToolId = $"{dataRow["Tool ID"]}",
                        ToolDescription = this.Parse<string>(dataRow, "Tool Description"),
                        ToolManufacturer = this.Parse<string>(dataRow, "Tool Manufacturer"),
                        ToolModel = this.Parse<string>(dataRow, "Tool Model"),
                        Dose = (float)this.Parse<double>(dataRow, "Vibration Level m/s²"),
                        NoiseLevel = (int)this.Parse<double>(dataRow, "Sound Pressure dB(A)"),
                        Weight = (int)this.Parse<double>(dataRow, "Weight (g)"),
                        VibrationCorrectionFactor = this.Parse<double?>(dataRow, "Vibration Correction Factor") != null ? (float)this.Parse<double>(dataRow, "Vibration Correction Factor") : null as float?
                    };

                    this.apiManager.AddLocallyLoadedTool(localTag);
                }
            }
        }

        /// <summary>
        /// Refresh tools.
        /// </summary>
        /// <returns>The task</returns>
        private async Task RefreshAsync()
        {
            // Without a customer there is nothing to fetch, so the current list is left as it is.
            if (this.apiManager.CustomerID == 0)
            {
                return;
            }

            this.ToolList.Clear();

            this.pageManager.ShowLoaderPage();
            await this.apiManager.InitializeToolsAsync(MainViewModel.RequestLogin);
            this.pageManager.ShowWriteTagsPage();
        }

        /// <summary>
        /// Resellers the selection changed.
        /// </summary>
        /// <returns>The task</returns>
        private async Task ResellerSelectionChangedAsync()
        {
            this.ToolList.Clear();

            // Both the field and the stored ID are cleared first so the customer lookup after
            // reload starts empty and does not keep a customer from the previous reseller.
            this.customerListSelectedItem = null;
            this.apiManager.CustomerID = 0;

            await this.apiManager.InitializeCustomersAsync();
            // Goes through the setter so the change is raised to the view.
            this.CustomerListSelectedItem = this.apiManager.CustomerSelectList.SingleOrDefault(c => c.CustomerId == this.apiManager.CustomerID);

            this.SetDropDownBoxesVisibility();

            this.FilterText = null;
        }

        #region Event Handlers

        /// <summary>
        /// Handles the TagChanged event of the TagManager control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void TagManager_TagChanged(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(new TagChangedDelegate(this.UpdateTagStatus), DispatcherPriority.Normal);
        }

        /// <summary>
        /// Checks the file type and loads the tools from the file accordingly.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns>Whether the specified file was processed succesfully</returns>
        private bool TryProcessFile(string filePath)
        {
            // Previously loaded local tools are cleared even when opening the file then fails.
            this.apiManager.ClearLocallyLoadedToolList();

            FileStream fs;

            try
            {
                // FileMode.Open throws when the file is missing. The file is only read, so a
                // read-only file opens too.
                fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            }
            catch (IOException ex)
            {
                this.logger.Error("An exception has occurred: " + ex.ToString());
                this.ShowError("File error", ex.Message);
                return false;
            }

            try
            {
                // The check ignores case, as the file dialog's filter does.
                if (filePath.EndsWith(".xls", StringComparison.OrdinalIgnoreCase) || filePath.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                {
                    this.ProcessSpreadsheet(filePath, fs);
                }
                else if (filePath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                {
                    // ProcessCsv's false return is not passed on, so an empty CSV still reports
                    // success here.
                    this.ProcessCsv(filePath, fs);
                }
                else
                {
                    this.ShowError(
                        "Invalid File Type",
                        "Acceptable files are the Excel template provided or files generated by the Jalnovel Tool Vibration Level Database.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                this.logger.Error("An exception has occurred: " + ex.ToString());
                this.ShowError(
                    "Error processing the file",
                    "Please check that all fields are valid and try again");

                return false;
            }
            finally
            {
                // Runs on every path, including the invalid-type return, so the file is released
                // each time.
                fs.Close();
                fs.Dispose();
            }

            return true;
        }

        #endregion Event Handlers

        /// <summary>
        /// Updates the tag status.
        /// </summary>
        private void UpdateTagStatus()
        {
            TagStatus = this.tagManager.TagDetected ? StatusBoxStatusName.Positive : StatusBoxStatusName.Negative;
        }

        /// <summary>
        /// Writes the tag.
        /// </summary>
        private void WriteTag()
        {
            var item = this.GridSelectedItem as ExtendedToolTag;

            if (item == null)
            {
                return;
            }

            // Validation runs before the reader check so bad data is reported even without a tag
            // on the reader.
            item.Validate();

            if (item.HasErrors)
            {
                this.ShowError("Invalid Tag Data", "Please check the Tag Data and ensure that all fields are filled out properly");
            }
            else
            {
                if (this.tagManager.TagDetected)
                {
                    // The timestamp is set before conversion so it is written into the tag bytes.
                    item.CreatedDate = DateTime.Now;
                    var data = TagConvertor.ToByteArray(item);

                    var result = this.tagManager.WriteTag(data);

                    if (result.IsSuccess)
                    {
                        // A written row is disabled and marked "Completed" so the same tool is not
                        // written twice by mistake.
                        item.IsEnabled = false;
                        item.Content = "Completed";
                    }
                    else
                    {
                        this.ShowError("Error writing the Tool Tag", string.Format("Status code: {0}", result.StatusCode));
                    }
                }
                else
                {
                    const string heading = "Tag Not Detected";
                    const string message = "Please check that the RFID reader is connected and the Tool Tag is placed on the reader.";
                    this.ShowError(heading, message);
                }
            }
        }

        /// <summary>
        /// Delegate used for tag change dispatching
        /// </summary>
        private delegate void TagChangedDelegate();
    }
}
