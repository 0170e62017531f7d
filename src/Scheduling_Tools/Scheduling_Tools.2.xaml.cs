/*
 * Builds deployment commands for a Configuration Manager site from saved text templates, then
 * copies them to the clipboard as one script. Product and collection lists come from WQL queries
 * run on background workers. Each worker's DoWork builds a fresh list and swaps it into a cache
 * field. Its completion handler, back on the UI thread, rebuilds the matching list box from that
 * cache and reapplies the search filter. Adding a schedule picks a template by product type,
 * action and purpose, fills its placeholders once per selected collection and appends each result
 * to OutputLines. Copying strips each line's template-name prefix and adds a closing Write-Host
 * line, while the date buttons fill the boxes that GenerateCommand later parses.
 */
using MECM_Tools_V4_Plugin.Services;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static STCM.Core.Resources.Services.NotificationService;

namespace MECM_Tools_V4_Plugin.Views.MECM_Tools.Scheduling_Tools
{
    public partial class Scheduling_Tools : UserControl
    {
        // -----------------------------
        // INTERNAL LISTINFO STRUCT
        // -----------------------------
        struct List_Info
        {
            /// <summary>
            /// One row shape is shared by all five lists: computer and user collections,
            /// applications, packages and task sequences. Name is what goes into commands, and
            /// DisplayName only appears in the list box. ItemID holds the CollectionID, CI_UniqueID
            /// or PackageID, depending on which query filled the row, and ProgramName is set only
            /// by the package query.
            /// </summary>
            public string DisplayName { get; set; }
            public string Name { get; set; }
            public string ProgramName { get; set; }
            public string ItemID { get; set; }
            public string ToolTip { get; set; }
            public string Version { get; set; }
            public string Path { get; set; }
        }

        // -----------------------------
        // COMMAND TEMPLATE STRUCT
        // -----------------------------
        struct CommandTemplate
        {
            /// <summary>
            /// A plain copy of one TemplateManager entry; Template is the command text whose
            /// {Token} placeholders GenerateCommand replaces.
            /// </summary>
            public string TemplateID { get; set; }
            public string TemplateName { get; set; }
            public string ProductType { get; set; }
            public string Template { get; set; }
        }

        // -----------------------------
        // MEMBER VARIABLES
        // -----------------------------
        private List<List_Info> Computer_CollectionList = new List<List_Info>();
        /// <summary>
        /// Each collection cache is swapped whole by its DoWork on a worker thread and read on the
        /// UI thread by the completion handler. Refresh buttons fill it; nothing in this class
        /// fills it on load.
        /// </summary>
        private List<List_Info> User_CollectionList = new List<List_Info>();
        /// <summary>
        /// For the product caches, an empty list means "not loaded" to
        /// ProductType_ComboBox_SelectionChanged. So a query that returned no rows, or ran without
        /// a connection, is started again on the next switch to that type.
        /// </summary>
        private List<List_Info> ApplicationsList = new List<List_Info>();
        private List<List_Info> PackagesList = new List<List_Info>();
        private List<List_Info> TaskSequencesList = new List<List_Info>();
        /// <summary>
        /// Each entry is "[TemplateName] command"; the list grows with every Add and empties only
        /// through Clear_Output_Click or Clear_Form_Click.
        /// </summary>
        private List<string> OutputLines = new List<string>();

        // -----------------------------
        // CONSTRUCTOR
        // -----------------------------
        public Scheduling_Tools()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it writes into date and time boxes the XAML
            // creates, so the form opens showing today and 6:00 PM.
            Reset_Deadlines();
        }

        // -----------------------------
        // COMMAND TEMPLATES
        // -----------------------------
        private List<CommandTemplate> GetCommandTemplates()
        {
            // Called once per Add, so matching always uses whatever TemplateManager returns at
            // that moment rather than a stored copy.
            var list = new List<CommandTemplate>();
            foreach (var t in TemplateManager.GetAllTemplates())
            {
                list.Add(new CommandTemplate
                {
                    TemplateID = t.Id,
                    TemplateName = t.TemplateName,
                    ProductType = t.ProductType,
                    Template = t.Template
                });
            }
            return list;
        }

        // -----------------------------
        // PRODUCT LIST
        // -----------------------------
        private void ProductType_ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // If the selection changes while InitializeComponent is still loading, before the list
            // box field is assigned, this guard skips the work.
            if (Product_Display_Listbox == null) return;
            Product_Display_Listbox.Items.Clear();
            // Emptying the search text means the newly chosen product type is shown unfiltered.
            Product_Search_TextBox.Text = "";

            if (ProductType_ComboBox.SelectedItem is ComboBoxItem cbi)
            {
                string type = cbi.Content.ToString();
                switch (type)
                {
                    case "Application":
                        // An empty cache starts a background query, and the box stays empty until
                        // its completion handler fills it; a filled cache is shown at once without
                        // querying.
                        if (ApplicationsList.Count == 0) Refresh_Application_List();
                        else PopulateProductListBox(ApplicationsList);
                        break;
                    case "Package":
                        if (PackagesList.Count == 0) Refresh_Package_List();
                        else PopulateProductListBox(PackagesList);
                        break;
                    case "Task Sequence":
                        if (TaskSequencesList.Count == 0) Refresh_TaskSequence_List();
                        else PopulateProductListBox(TaskSequencesList);
                        break;
                }
            }
        }
        private void PopulateProductListBox(List<List_Info> items)
        {
            // Rebuilds from scratch so repeated calls don't duplicate rows. The Tag keeps the
            // whole List_Info so Add_Schedule_Button_Click can read Name, ProgramName and ItemID
            // back from the selected row.
            Product_Display_Listbox.Items.Clear();
            foreach (var item in items)
            {
                var lbi = new ListBoxItem { Content = item.DisplayName, Tag = item };
                Product_Display_Listbox.Items.Add(lbi);
            }
            // Applies the current search text to the rows just built.
            Filter_Products();
        }

        private void Refresh_Products_Button_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the selection handler, this always queries again, whether or not the cache is
            // filled.
            if (ProductType_ComboBox.SelectedItem is ComboBoxItem cbi)
            {
                string type = cbi.Content.ToString();
                switch (type)
                {
                    case "Application": Refresh_Application_List(); break;
                    case "Package": Refresh_Package_List(); break;
                    case "Task Sequence": Refresh_TaskSequence_List(); break;
                }
            }
        }

        private void Product_Search_TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Escape empties the box before filtering, so every row shows again; any other key
            // just refilters on the current text.
            if (e.Key == Key.Escape) Product_Search_TextBox.Text = "";
            Filter_Products();
        }
        private void Collection_Search_TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Collection_Search_TextBox.Text = "";
            Filter_Collections();
        }

        private void Filter_Products()
        {
            // A case-insensitive substring match on the shown text: typing "TOOL" becomes "tool",
            // which is found in "setup tool - (1.2)". Rows are collapsed rather than removed, so
            // the cache and any selection stay as they were.
            string filter = Product_Search_TextBox.Text.ToLower();
            foreach (ListBoxItem item in Product_Display_Listbox.Items)
            {
                if (string.IsNullOrEmpty(filter) || item.Content.ToString().ToLower().Contains(filter))
                    item.Visibility = Visibility.Visible;
                else
                    item.Visibility = Visibility.Collapsed;
            }
        }
        private void Filter_Collections()
        {
            // One search box filters both the computer and the user collection lists with the same
            // rule.
            string filter = Collection_Search_TextBox.Text.ToLower();
            foreach (ListBoxItem item in Computer_Collections_Display_Listbox.Items)
            {
                if (string.IsNullOrEmpty(filter) || item.Content.ToString().ToLower().Contains(filter))
                    item.Visibility = Visibility.Visible;
                else
                    item.Visibility = Visibility.Collapsed;
            }
            foreach (ListBoxItem item in User_Collections_Display_Listbox.Items)
            {
                if (string.IsNullOrEmpty(filter) || item.Content.ToString().ToLower().Contains(filter))
                    item.Visibility = Visibility.Visible;
                else
                    item.Visibility = Visibility.Collapsed;
            }
        }

        private void Computer_Collections_Display_Listbox_KeyUp(object sender, KeyEventArgs e)
        {
            // Escape clears only the selection; the rows stay.
            if (e.Key == Key.Escape) Computer_Collections_Display_Listbox.SelectedItems.Clear();
        }
        private void User_Collections_Display_Listbox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) User_Collections_Display_Listbox.SelectedItems.Clear();
        }

        // -----------------------------
        // GENERATE COMMANDS
        // -----------------------------
        private void Add_Schedule_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Product_Display_Listbox.SelectedItem == null)
                {
                    Notifications.Raise("Please select a product.", AlertLevel.Warning);
                    return;
                }
                if (Computer_Collections_Display_Listbox.SelectedItems.Count == 0 &&
                    User_Collections_Display_Listbox.SelectedItems.Count == 0)
                {
                    Notifications.Raise("Please select at least one collection.", AlertLevel.Warning);
                    return;
                }

                // The Tag holds the List_Info set by PopulateProductListBox, and the cast unboxes
                // a copy of it.
                var product = (List_Info)((ListBoxItem)Product_Display_Listbox.SelectedItem).Tag;

                if (string.IsNullOrEmpty(AvailableDate.Text))
                {
                    Notifications.Raise("Please enter the Available Date.", AlertLevel.Warning);
                    return;
                }
                // A blank deadline takes the available date, so GenerateCommand always has two
                // dates to parse. The box itself is changed, so the user sees the value used.
                if (string.IsNullOrEmpty(DeadlineDate.Text))
                    DeadlineDate.Text = AvailableDate.Text;

                // These defaults apply only when the combo box has no ComboBoxItem selected.
                string productType = "Application";
                if (ProductType_ComboBox.SelectedItem is ComboBoxItem cbi)
                    productType = cbi.Content.ToString();

                string action = "Install";
                if (DeployAction.SelectedItem is ComboBoxItem cbiAction)
                    action = cbiAction.Content.ToString();

                string purpose = "Available";
                if (DeployPurpose.SelectedItem is ComboBoxItem cbiPurpose)
                    purpose = cbiPurpose.Content.ToString();

                // Takes the first template, in TemplateManager order, whose ProductType equals the
                // selected type exactly and whose TemplateName contains both the action and the
                // purpose text. The match is case-sensitive: Package, Install and Required matches
                // "Package Install Required" but not "Package Uninstall Required", since
                // "Uninstall" holds "install", not "Install".
                var templateObj = GetCommandTemplates()
                    .FirstOrDefault(t => t.ProductType == productType &&
                                          t.TemplateName.Contains(action) &&
                                          t.TemplateName.Contains(purpose));
                // FirstOrDefault over structs returns a default CommandTemplate when nothing
                // matches, and its string fields are null, so a null TemplateID means no match.
                if (templateObj.TemplateID == null)
                {
                    Notifications.Raise($"No matching template found for {productType} - {action} - {purpose}", AlertLevel.Warning);
                    return;
                }

                // Builds one command per selected collection, computer collections first and then
                // user ones; with two computer and one user collection selected, three lines are
                // appended in that order. Every call parses the same date boxes, so a bad date
                // throws on the first call, before anything is added, and lands in the catch
                // below.
                foreach (ListBoxItem selected in Computer_Collections_Display_Listbox.SelectedItems)
                {
                    var collection = (List_Info)selected.Tag;
                    string finalCommand = GenerateCommand(templateObj, product, collection);
                    OutputLines.Add($"[{templateObj.TemplateName}] {finalCommand}");
                }
                foreach (ListBoxItem selectedUser in User_Collections_Display_Listbox.SelectedItems)
                {
                    var collection = (List_Info)selectedUser.Tag;
                    string finalCommand = GenerateCommand(templateObj, product, collection);
                    OutputLines.Add($"[{templateObj.TemplateName}] {finalCommand}");
                }

                UpdateOutputDisplay();
                Notifications.Raise("Schedule(s) added to output.", AlertLevel.Success);

                // Only the collection selections are cleared; the product and dates stay, so the
                // same product can be scheduled to another set of collections.
                Computer_Collections_Display_Listbox.SelectedItems.Clear();
                User_Collections_Display_Listbox.SelectedItems.Clear();
            }
            catch (Exception ex)
            {
                Notifications.Raise("Error adding schedule.\r\n" + ex.Message, AlertLevel.Warning);
            }
        }

        private string GenerateCommand(CommandTemplate template, List_Info product, List_Info collection)
        {
            // Only the exact text "UTC" gives True; any other time base gives False.
            string useUTC = TimeBaseOn.Text == "UTC" ? "True" : "False";
            // Each {Token} is replaced wherever it occurs, in this order. The M/d/yyyy pattern
            // accepts one- or two-digit month and day, so the zero-padded text from the date
            // buttons parses, and its '/' is the current culture's date separator. Dates are
            // rewritten as the culture's short date, while times and combo texts go in as shown.
            // ProgramName is null for applications and task sequences, and Replace with a null
            // value simply removes {ProgramName}.
            return template.Template
                .Replace("{ProductName}", product.Name)
                .Replace("{ProgramName}", product.ProgramName)
                .Replace("{CollectionID}", collection.ItemID)
                .Replace("{CollectionName}", collection.Name)
                .Replace("{AvailableDate}", DateTime.ParseExact(AvailableDate.Text, "M/d/yyyy", CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces).Date.ToShortDateString())
                .Replace("{AvailableTime}", AvailableTime.Text)
                .Replace("{DeadlineDate}", DateTime.ParseExact(DeadlineDate.Text, "M/d/yyyy", CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces).Date.ToShortDateString())
                .Replace("{DeadlineTime}", DeadlineTime.Text)
                .Replace("{TimeBase}", useUTC)
                .Replace("{DeployAction}", DeployAction.Text)
                .Replace("{DeployPurpose}", DeployPurpose.Text);
        }

        private void UpdateOutputDisplay()
        {
        }

        private void Copy_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With nothing stored, the clipboard is left untouched.
                if (OutputLines.Count == 0)
                {
                    Notifications.Raise("No commands to copy.", AlertLevel.Success);
                    return;
                }

                var scriptLines = new List<string>();
                foreach (var fullLine in OutputLines)
                {
                    string line = Regex.Replace(fullLine, @"^\[\d+:\s*\[.*?\]\s*", "");
                    // This strips the leading "[TemplateName] " alone, so brackets inside the command
                    // stay. For example, "[App Install Required] Cmd -X '[a]'" becomes "Cmd -X '[a]'".
                    line = Regex.Replace(line, @"^\[[^\]]*\]\s*", "");
                    scriptLines.Add(line);
                }

                // Lines are joined with newlines and a final Write-Host line is added, so the
                // clipboard holds a PowerShell script that prints a message once it has run.
                Clipboard.SetText(string.Join(Environment.NewLine, scriptLines)
                                        + Environment.NewLine
                                        + "Write-Host 'Scheduling Complete!'");
                Notifications.Raise("Script copied to clipboard.", AlertLevel.Success);

                // OutputLines is kept, so copying again gives the same script plus any lines added
                // since.
                Product_Display_Listbox.SelectedItem = null;
                Computer_Collections_Display_Listbox.SelectedItems.Clear();
                User_Collections_Display_Listbox.SelectedItems.Clear();
            }
            catch (Exception ex)
            {
                Notifications.Raise("Error copying to clipboard.\r\n" + ex.Message, AlertLevel.Warning);
            }
        }

        private void Clear_Output_Click(object sender, RoutedEventArgs e)
        {
            // Only the stored commands are dropped; selections, lists and form fields stay.
            OutputLines.Clear();
            Notifications.Raise("Output cleared.", AlertLevel.Success);
        }

        private void Clear_Form_Click(object sender, RoutedEventArgs e)
        {
            OutputLines.Clear();
            // The rows are cleared but the collection caches are kept, so these lists stay empty
            // until a refresh button is pressed.
            Computer_Collections_Display_Listbox.Items.Clear();
            Computer_Collections_Display_Listbox.SelectedItems.Clear();
            User_Collections_Display_Listbox.Items.Clear();
            User_Collections_Display_Listbox.SelectedItems.Clear();
            Product_Display_Listbox.SelectedIndex = -1;

            Product_Search_TextBox.Text = "";
            Collection_Search_TextBox.Text = "";
            // Setting index 0 raises SelectionChanged only when another product type was selected,
            // which reloads the Application list. Otherwise the product items stay, and the filter
            // is applied again so that the emptied search shows them all.
            ProductType_ComboBox.SelectedIndex = 0;
            Filter_Products();
            // Resets the time base, action and purpose to their first entries, which are the ones
            // template matching reads on the next Add.
            TimeBaseOn.SelectedIndex = 0;
            DeployAction.SelectedIndex = 0;
            DeployPurpose.SelectedIndex = 0;

            // BaseTime is what the Today, Tomorrow and CAB buttons copy into the time boxes.
            BaseTime.Text = "6:00 PM";
            Reset_Deadlines();
        }

        // Refresh Collections wrappers
        private void Refresh_Computer_Collections_Button_Click(object sender, RoutedEventArgs e)
        {
            Refresh_Computer_Collection_List();
        }
        private void Refresh_User_Collections_Button_Click(object sender, RoutedEventArgs e)
        {
            Refresh_User_Collection_List();
        }

        #region Refreshers

        #region Collections

        /// <summary>
        /// The computer and user refreshers are identical apart from the query filter, the cache
        /// they write and the list box they fill.
        /// </summary>
        private void Refresh_Computer_Collection_List()
        {
            // Clears the box at once so stale rows can't be selected while the query runs; the
            // completion handler fills it again.
            Computer_Collections_Display_Listbox.Items.Clear();
            Notifications.Raise("Refreshing Computer Collection List", AlertLevel.Success);
            // Each refresh uses a new worker. DoWork runs off the UI thread, and
            // RunWorkerCompleted comes back on the UI thread because the worker was started there,
            // so the handler may touch the list box.
            var backgroundWorker = new System.ComponentModel.BackgroundWorker();
            backgroundWorker.DoWork += Computer_CollectionRefresher_DoWork;
            backgroundWorker.RunWorkerCompleted += Computer_CollectionRefresher_RunWorkerCompleted;
            backgroundWorker.RunWorkerAsync();
        }
        private void Computer_CollectionRefresher_RunWorkerCompleted(object? sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // An exception in DoWork arrives here as e.Error. The cache was not replaced in that
            // case, so the rows rebuilt below are the previous results.
            if (e.Error != null)
                Notifications.Raise("Error refreshing Computer Collection List.\r\n" + e.Error.Message, AlertLevel.Warning);
            // Cleared here too, so that two refreshes that overlap don't both add their rows.
            Computer_Collections_Display_Listbox.Items.Clear();
            foreach (var item in Computer_CollectionList)
            {
                var lbi = new ListBoxItem { Content = item.DisplayName, Tag = item };
                Computer_Collections_Display_Listbox.Items.Add(lbi);
            }
            // The filter is reapplied so rebuilt rows obey the current search text.
            Filter_Collections();
        }
        private void Computer_CollectionRefresher_DoWork(object? sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Without a connection the cache is left as it was, and the completion handler shows
            // the earlier rows, or none on first load.
            if (!MECM_Tools_Class.isMECM_Connected())
                return;

            // The results go to a new list that replaces the cache only once the query has
            // finished, so the UI thread and another refresh never see it half built.
            var collections = new List<List_Info>();
            var results = MECM_Tools_Class.MECMConnection.QueryProcessor.ExecuteQuery(
                "SELECT * FROM SMS_Collection WHERE CollectionType = 2 ORDER BY Name")
                as Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlQueryResultsObject;

            foreach (Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlResultObject obj in results)
            {
                var info = new List_Info
                {
                    Name = obj.PropertyList["Name"] ?? "",
                    DisplayName = $"{obj.PropertyList["Name"]} - ({obj.PropertyList["MemberCount"]})",
                    ItemID = obj.PropertyList["CollectionID"] ?? "",
                    ToolTip = obj.PropertyList["Comment"] ?? ""
                };
                collections.Add(info);
            }
            Computer_CollectionList = collections;
        }

        private void Refresh_User_Collection_List()
        {
            User_Collections_Display_Listbox.Items.Clear();
            Notifications.Raise("Refreshing User Collection List", AlertLevel.Success);
            // Same worker pattern as the computer refresh, writing User_CollectionList instead.
            var backgroundWorker = new System.ComponentModel.BackgroundWorker();
            backgroundWorker.DoWork += User_CollectionRefresher_DoWork;
            backgroundWorker.RunWorkerCompleted += User_CollectionRefresher_RunWorkerCompleted;
            backgroundWorker.RunWorkerAsync();
        }
        private void User_CollectionRefresher_RunWorkerCompleted(object? sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // As with the computer list, an error leaves the previous cache in place, and those
            // rows are shown.
            if (e.Error != null)
                Notifications.Raise("Error refreshing User Collection List.\r\n" + e.Error.Message, AlertLevel.Warning);
            // Cleared here too, so that two refreshes that overlap don't both add their rows.
            User_Collections_Display_Listbox.Items.Clear();
            foreach (var item in User_CollectionList)
            {
                var lbi = new ListBoxItem { Content = item.DisplayName, Tag = item };
                User_Collections_Display_Listbox.Items.Add(lbi);
            }
            Filter_Collections();
        }
        private void User_CollectionRefresher_DoWork(object? sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // With no connection the earlier user cache stays and is shown again.
            if (!MECM_Tools_Class.isMECM_Connected())
                return;

            var collections = new List<List_Info>();
            var results = MECM_Tools_Class.MECMConnection.QueryProcessor.ExecuteQuery(
                "SELECT * FROM SMS_Collection WHERE CollectionType = 1 ORDER BY Name")
                as Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlQueryResultsObject;

            foreach (Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlResultObject obj in results)
            {
                var info = new List_Info
                {
                    Name = obj.PropertyList["Name"] ?? "",
                    DisplayName = $"{obj.PropertyList["Name"]} - ({obj.PropertyList["MemberCount"]})",
                    ItemID = obj.PropertyList["CollectionID"] ?? "",
                    ToolTip = obj.PropertyList["Comment"] ?? ""
                };
                collections.Add(info);
            }
            User_CollectionList = collections;
        }
        #endregion Collections

        #region Products

        private void Refresh_Application_List()
        {
            // All three product refreshes share Product_Display_Listbox, so starting one clears
            // whichever product list was showing.
            Product_Display_Listbox.Items.Clear();
            Notifications.Raise("Refreshing Applications List", AlertLevel.Success);
            var backgroundWorker = new System.ComponentModel.BackgroundWorker();
            backgroundWorker.DoWork += ApplicationRefresher_DoWork;
            backgroundWorker.RunWorkerCompleted += ApplicationRefresher_RunWorkerCompleted;
            backgroundWorker.RunWorkerAsync();
        }
        private void ApplicationRefresher_RunWorkerCompleted(object? sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
                Notifications.Raise("Error refreshing Applications List.\r\n" + e.Error.Message, AlertLevel.Warning);
            // PopulateProductListBox also reapplies the product search filter.
            PopulateProductListBox(ApplicationsList);
        }
        private void ApplicationRefresher_DoWork(object? sender, System.ComponentModel.DoWorkEventArgs e)
        {
            if (!MECM_Tools_Class.isMECM_Connected())
                return;

            var applications = new List<List_Info>();
            // Rows whose display name matches the NOT LIKE pattern are left out, and ORDER BY sets
            // the list order.
            var results = MECM_Tools_Class.MECMConnection.QueryProcessor.ExecuteQuery(
                "SELECT * FROM SMS_Application WHERE LocalizedDisplayName NOT LIKE '%_DECOM_%' ORDER BY LocalizedDisplayName")
                as Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlQueryResultsObject;

            foreach (Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlResultObject obj in results)
            {
                // Name is the display name that commands use; DisplayName adds the version, such
                // as "Setup Tool - (1.2)".
                var info = new List_Info
                {
                    Name = obj.PropertyList["LocalizedDisplayName"] ?? "",
                    DisplayName = $"{obj.PropertyList["LocalizedDisplayName"]} - ({obj.PropertyList["SoftwareVersion"]})",
                    ItemID = obj.PropertyList["CI_UniqueID"] ?? "",
                    ToolTip = obj.PropertyList["LocalizedDescription"] ?? ""
                };
                applications.Add(info);
            }
            ApplicationsList = applications;
        }


        private void Refresh_Package_List()
        {
            Product_Display_Listbox.Items.Clear();
            Notifications.Raise("Refreshing Packages List", AlertLevel.Success);
            var backgroundWorker = new System.ComponentModel.BackgroundWorker();
            backgroundWorker.DoWork += PackageRefresher_DoWork;
            backgroundWorker.RunWorkerCompleted += PackageRefresher_RunWorkerCompleted;
            backgroundWorker.RunWorkerAsync();
        }
        private void PackageRefresher_RunWorkerCompleted(object? sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
                Notifications.Raise("Error refreshing Packages List.\r\n" + e.Error.Message, AlertLevel.Warning);
            PopulateProductListBox(PackagesList);
        }
        private void PackageRefresher_DoWork(object? sender, System.ComponentModel.DoWorkEventArgs e)
        {
            if (!MECM_Tools_Class.isMECM_Connected())
                return;

            var packages = new List<List_Info>();
            // SMS_Program returns one row per program, so a package with two programs gives two
            // rows, such as "Pkg:Install - (1.0)" and "Pkg:Remove - (1.0)". Both rows share one
            // PackageID but keep their own ProgramName.
            var results = MECM_Tools_Class.MECMConnection.QueryProcessor.ExecuteQuery(
                "SELECT * FROM SMS_Program WHERE PackageName NOT LIKE '%_DECOM_%' ORDER BY PackageName")
                as Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlQueryResultsObject;

            foreach (Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlResultObject obj in results)
            {
                var info = new List_Info
                {
                    Name = obj.PropertyList["PackageName"] ?? "",
                    DisplayName = $"{obj.PropertyList["PackageName"]}:{obj.PropertyList["ProgramName"]} - ({obj.PropertyList["PackageVersion"]})",
                    ItemID = obj.PropertyList["PackageID"] ?? "",
                    ProgramName = obj.PropertyList["ProgramName"] ?? "",
                    ToolTip = obj.PropertyList["Description"] ?? ""
                };
                packages.Add(info);
            }
            PackagesList = packages;
        }

        private void Refresh_TaskSequence_List()
        {
            Product_Display_Listbox.Items.Clear();
            Notifications.Raise("Refreshing Task Sequences List", AlertLevel.Success);
            var backgroundWorker = new System.ComponentModel.BackgroundWorker();
            backgroundWorker.DoWork += TaskSequenceRefresher_DoWork;
            backgroundWorker.RunWorkerCompleted += TaskSequenceRefresher_RunWorkerCompleted;
            backgroundWorker.RunWorkerAsync();
        }
        private void TaskSequenceRefresher_RunWorkerCompleted(object? sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
                Notifications.Raise("Error refreshing Task Sequences List.\r\n" + e.Error.Message, AlertLevel.Warning);
            PopulateProductListBox(TaskSequencesList);
        }
        private void TaskSequenceRefresher_DoWork(object? sender, System.ComponentModel.DoWorkEventArgs e)
        {
            if (!MECM_Tools_Class.isMECM_Connected())
                return;

            var taskSequences = new List<List_Info>();
            var results = MECM_Tools_Class.MECMConnection.QueryProcessor.ExecuteQuery(
                "SELECT * FROM SMS_TaskSequencePackage WHERE Name NOT LIKE '%_DECOM_%' ORDER BY Name")
                as Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlQueryResultsObject;

            foreach (Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine.WqlResultObject obj in results)
            {
                // Task sequences show the name alone, with no version.
                var info = new List_Info
                {
                    Name = obj.PropertyList["Name"] ?? "",
                    DisplayName = obj.PropertyList["Name"] ?? "",
                    ItemID = obj.PropertyList["PackageID"] ?? "",
                    ToolTip = obj.PropertyList["Description"] ?? ""
                };
                taskSequences.Add(info);
            }
            TaskSequencesList = taskSequences;
        }
        #endregion Products

        #endregion Refreshers

        // ****************************************
        // Setting Deployment Times & Deadlines
        // ****************************************
        private void Reset_Deadlines()
        {
            // Writes zero-padded MM/dd/yyyy text, which GenerateCommand's M/d/yyyy pattern still
            // reads.
            AvailableDate.Text = DateTime.Today.ToString("MM/dd/yyyy");
            AvailableTime.Text = "6:00 PM";
            DeadlineDate.Text = DateTime.Today.ToString("MM/dd/yyyy");
            DeadlineTime.Text = "6:00 PM";
        }

        // Availability
        private void SetAvailableToday_Click(object sender, RoutedEventArgs e)
        {
            // Each quick-set button writes a date and copies BaseTime into the matching time box.
            AvailableDate.Text = DateTime.Now.ToString("MM/dd/yyyy");
            AvailableTime.Text = BaseTime.Text;
        }
        private void SetAvailableTomorrow_Click(object sender, RoutedEventArgs e)
        {
            AvailableDate.Text = DateTime.Now.AddDays(1).ToString("MM/dd/yyyy");
            AvailableTime.Text = BaseTime.Text;
        }
        private void SetAvailableNextCAB_Click(object sender, RoutedEventArgs e)
        {
            // The next Tuesday or Thursday after today; the second-CAB buttons pass 2 for the one
            // after that.
            var cab = GetNextCABDay(DateTime.Now, 1);
            AvailableDate.Text = cab.ToString("MM/dd/yyyy");
            AvailableTime.Text = BaseTime.Text;
        }
        private void SetAvailableSecondCAB_Click(object sender, RoutedEventArgs e)
        {
            var cab = GetNextCABDay(DateTime.Now, 2);
            AvailableDate.Text = cab.ToString("MM/dd/yyyy");
            AvailableTime.Text = BaseTime.Text;
        }

        // Deadline
        private void SetDeadlineToday_Click(object sender, RoutedEventArgs e)
        {
            // The deadline buttons mirror the availability buttons but write the deadline boxes.
            DeadlineDate.Text = DateTime.Now.ToString("MM/dd/yyyy");
            DeadlineTime.Text = BaseTime.Text;
        }
        private void SetDeadlineTomorrow_Click(object sender, RoutedEventArgs e)
        {
            DeadlineDate.Text = DateTime.Now.AddDays(1).ToString("MM/dd/yyyy");
            DeadlineTime.Text = BaseTime.Text;
        }
        private void SetDeadlineNextCAB_Click(object sender, RoutedEventArgs e)
        {
            var cab = GetNextCABDay(DateTime.Now, 1);
            DeadlineDate.Text = cab.ToString("MM/dd/yyyy");
            DeadlineTime.Text = BaseTime.Text;
        }
        private void SetDeadlineSecondCAB_Click(object sender, RoutedEventArgs e)
        {
            var cab = GetNextCABDay(DateTime.Now, 2);
            DeadlineDate.Text = cab.ToString("MM/dd/yyyy");
            DeadlineTime.Text = BaseTime.Text;
        }

        /// <summary>
        /// Counts Tuesdays and Thursdays from the day after start, so start itself never counts,
        /// and returns the day the count reaches occurrence. From Monday, 1 gives Tuesday and 2
        /// gives Thursday; from Tuesday, 1 gives Thursday and 2 the next Tuesday; from Friday, 1
        /// gives Tuesday. The time of day is carried along, but callers format only the date.
        /// </summary>
        private DateTime GetNextCABDay(DateTime start, int occurrence)
        {
            int count = 0;
            DateTime d = start.AddDays(1);
            while (count < occurrence)
            {
                if (d.DayOfWeek == DayOfWeek.Tuesday || d.DayOfWeek == DayOfWeek.Thursday)
                {
                    count++;
                    if (count == occurrence) return d;
                }
                d = d.AddDays(1);
            }
            // Reached only when occurrence is 0 or less; the loop never runs, and the day after
            // start is returned.
            return d;
        }
    }
}
