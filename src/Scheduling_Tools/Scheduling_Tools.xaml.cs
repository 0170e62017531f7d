/*
 * Builds deployment command lines for selected applications, packages or task sequences against
 * selected device and user collections, then copies them to the clipboard as one script that ends
 * with a Write-Host line. Product and collection lists come from WQL queries run on
 * BackgroundWorker threads, and each query replaces one cached list field. The matching completion
 * handler then rebuilds the list box on the UI thread through RebuildFilteredList. The user's
 * picks are kept in three Selected lists rather than in the list boxes, so a search that hides an
 * item does not drop it. Add_Schedule_Button_Click picks a template from type, action and purpose,
 * fills it through GenerateCommand once per product and collection pair, and appends the results
 * to OutputLines.
 */
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using MECM_Tools_V4_Plugin.Common;
using static MECM_Tools_V4_Plugin.Common.PluginDefaults;
using STCM.Core.Resources.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MECM_Tools_V4_Plugin.Views.MECM_Tools.Scheduling_Tools
{
    /// <summary>
    /// Interaction logic for Scheduling_Tools.xaml
    /// </summary>
    public partial class Scheduling_Tools : UserControl
    {
        /// <summary>
        /// Set only while RebuildFilteredList is clearing and refilling a list box.
        /// UpdateSelectedItems returns early while it is true, so selection events caused by the
        /// rebuild itself, such as removing selected items or re-marking them, leave the Selected
        /// lists unchanged.
        /// </summary>
        private bool IsRebuildingFilteredLists;
        /// <summary>
        /// Each is built as a new list by a BackgroundWorker thread and replaced whole when its
        /// query has finished, so the UI thread never reads a list while it is being filled.
        /// </summary>
        private List<List_Info> Computer_CollectionList = new List<List_Info>();
        private List<List_Info> User_CollectionList = new List<List_Info>();
        private List<List_Info> ApplicationsList = new List<List_Info>();
        private List<List_Info> PackagesList = new List<List_Info>();
        private List<List_Info> TaskSequencesList = new List<List_Info>();
        /// <summary>
        /// Accumulates one "[template name] command" line per generated command across every Add
        /// click. Only Clear_Output_Click and Clear_Form_Click empty it, and copying to the
        /// clipboard keeps it.
        /// </summary>
        private List<string> OutputLines = new List<string>();

        /// <summary>
        /// Selections kept apart from the list boxes, so they survive filtering and rebuilding. For
        /// example, select "A", type a search that hides it, then clear the search: "A" stays in
        /// this list the whole time and comes back marked. Items are compared by value, because
        /// List_Info is a struct.
        /// </summary>
        private readonly List<List_Info> SelectedProducts = new List<List_Info>();
        private readonly List<List_Info> SelectedComputerCollections = new List<List_Info>();
        private readonly List<List_Info> SelectedUserCollections = new List<List_Info>();

        public Scheduling_Tools()
        {
            // Must run before Reset_Deadlines, which writes into the date and time boxes that
            // InitializeComponent creates.
            InitializeComponent();
            Reset_Deadlines();
        }

        private void ProductType_ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The combo box can raise this event while InitializeComponent is still building the
            // control, before the list box exists, so the handler returns early then.
            if (Product_Display_Listbox == null) return;

            // Switching type drops the earlier product picks and the search text, because those
            // picks belong to a different product list.
            SelectedProducts.Clear();
            Product_Display_Listbox.Items.Clear();
            Product_Search_TextBox.Text = "";

            if (ProductType_ComboBox.SelectedItem is ComboBoxItem selected)
            {
                string selectedType = selected.Content.ToString();

                if (selectedType == "Application")
                {
                    // The cached list is reused when it has entries. An empty list, whether never
                    // loaded or returned empty by the query, starts a fresh background query, and
                    // that query's completion handler fills the box.
                    if (ApplicationsList.Count == 0)
                        Refresh_Application_List();
                    else
                        PopulateProductListBox(ApplicationsList);
                }
                else if (selectedType == "Package")
                {
                    if (PackagesList.Count == 0)
                        Refresh_Package_List();
                    else
                        PopulateProductListBox(PackagesList);
                }
                else if (selectedType == "Task Sequence")
                {
                    if (TaskSequencesList.Count == 0)
                        Refresh_TaskSequence_List();
                    else
                        PopulateProductListBox(TaskSequencesList);
                }
            }
        }

        /// <summary>
        /// Fills the product box from the given list with the current search text, re-marking any
        /// items already in SelectedProducts.
        /// </summary>
        private void PopulateProductListBox(List<List_Info> items)
        {
            RebuildFilteredList(
                Product_Display_Listbox,
                items,
                Product_Search_TextBox.Text,
                SelectedProducts
            );
        }

        /// <summary>
        /// Always re-queries the site for the current type, even when a cached list exists. An
        /// unrecognised type does nothing.
        /// </summary>
        private void Refresh_Products_Button_Click(object sender, RoutedEventArgs e)
        {
            if (ProductType_ComboBox.SelectedItem is ComboBoxItem selected)
            {
                string selectedType = selected.Content.ToString();

                if (selectedType == "Application")
                    Refresh_Application_List();
                else if (selectedType == "Package")
                    Refresh_Package_List();
                else if (selectedType == "Task Sequence")
                    Refresh_TaskSequence_List();
            }
        }

        private void Product_Search_TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter clears the search, so the Filter_Products call below shows the full list
            // again. Any other key release re-filters with the text as typed.
            if (e.Key == Key.Enter)
            {
                Product_Search_TextBox.Text = "";
            }
            Filter_Products();
        }

        private void Collection_Search_TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Collection_Search_TextBox.Text = "";
            }
            // The one search box filters both the device and the user collection boxes.
            Filter_Collections();
        }

        private void Filter_Products()
        {
            List<List_Info> sourceList;
            if (ProductType_ComboBox.SelectedItem is ComboBoxItem selected)
            {
                string selectedType = selected.Content.ToString();

                // The cached list is chosen by the combo box text. Any other text, or no
                // selection, filters an empty list and so leaves the box empty.
                if (selectedType == "Application") sourceList = ApplicationsList;
                else if (selectedType == "Package") sourceList = PackagesList;
                else if (selectedType == "Task Sequence") sourceList = TaskSequencesList;
                else sourceList = new List<List_Info>();
            }
            else
                sourceList = new List<List_Info>();

            RebuildFilteredList(
                Product_Display_Listbox,
                sourceList,
                Product_Search_TextBox.Text,
                SelectedProducts
            );
        }

        private void Filter_Collections()
        {
            // Rebuilds both collection boxes with the same text, so a match in either kind is
            // shown and non-matches in both are hidden.
            RebuildFilteredList(
                Computer_Collections_Display_Listbox,
                Computer_CollectionList,
                Collection_Search_TextBox.Text,
                SelectedComputerCollections
            );

            RebuildFilteredList(
                User_Collections_Display_Listbox,
                User_CollectionList,
                Collection_Search_TextBox.Text,
                SelectedUserCollections
            );
        }

        /// <summary>
        /// Replaces a list box's contents with the items whose DisplayName contains searchText,
        /// ignoring case. It wraps each item in a ListBoxItem whose Tag holds the List_Info, which
        /// is how UpdateSelectedItems maps selection events back to data. Items found in
        /// selectedItems are marked selected again, so picks persist across searches and refreshes.
        /// </summary>
        private void RebuildFilteredList(
            ListBox listBox,
            IEnumerable<List_Info> items,
            string searchText,
            List<List_Info> selectedItems
        )
        {
            // Raised before Items.Clear, because clearing selected items raises SelectionChanged,
            // and that would otherwise remove hidden picks from selectedItems. The finally block
            // always lowers it again, even if building an item throws.
            IsRebuildingFilteredLists = true;

            try
            {
                listBox.Items.Clear();

                // Blank or whitespace-only text matches everything. Otherwise this is a substring
                // test, so "off" matches "Microsoft Office - (16)". The query is lazy and is
                // evaluated by the foreach below.
                var filteredItems = items.Where(item =>
                    string.IsNullOrWhiteSpace(searchText) ||
                    item.DisplayName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0
                );

                foreach (var item in filteredItems)
                {
                    var listItem = new ListBoxItem
                    {
                        Content = item.DisplayName,
                        ToolTip = item.ToolTip,
                        Tag = item
                    };

                    listBox.Items.Add(listItem);

                    // Uses value equality of the struct, so an item from a newly queried list that
                    // has the same field values as a picked one is marked too.
                    if (selectedItems.Contains(item))
                    {
                        listItem.IsSelected = true;
                    }
                }

                // Layout is brought up to date first so that ScrollIntoView can act on the new
                // items. Scrolling to the first item returns the view to the top after each
                // rebuild.
                listBox.UpdateLayout();

                if (listBox.Items.Count > 0)
                {
                    listBox.ScrollIntoView(listBox.Items[0]);
                }
            }
            finally
            {
                IsRebuildingFilteredLists = false;
            }
        }

        private void Product_Display_Listbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectedItems(e, SelectedProducts);
        }

        private void Computer_Collections_Display_Listbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectedItems(e, SelectedComputerCollections);
        }

        private void User_Collections_Display_Listbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectedItems(e, SelectedUserCollections);
        }

        /// <summary>
        /// Mirrors user clicks into the given Selected list. Removals are applied before additions,
        /// and additions skip items already present, so the list never holds duplicates. The casts
        /// to ListBoxItem hold because RebuildFilteredList only ever adds ListBoxItem objects.
        /// </summary>
        private void UpdateSelectedItems(SelectionChangedEventArgs e, List<List_Info> selectedItems)
        {
            // Events raised by RebuildFilteredList itself are ignored. See
            // IsRebuildingFilteredLists.
            if (IsRebuildingFilteredLists) return;

            foreach (ListBoxItem removedItem in e.RemovedItems)
            {
                if (removedItem.Tag is List_Info item)
                {
                    selectedItems.Remove(item);
                }
            }

            foreach (ListBoxItem addedItem in e.AddedItems)
            {
                if (addedItem.Tag is List_Info item)
                {
                    if (!selectedItems.Contains(item))
                    {
                        selectedItems.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Enter clears the visible selection. The resulting SelectionChanged removes those items
        /// from SelectedComputerCollections, but picks hidden by the current search stay in the
        /// list.
        /// </summary>
        private void Computer_Collections_Display_Listbox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Computer_Collections_Display_Listbox.SelectedItems.Clear();
            }
        }

        private void User_Collections_Display_Listbox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                User_Collections_Display_Listbox.SelectedItems.Clear();
            }
        }

        /// <summary>
        /// Validates the picks and the date boxes, builds one command per product and collection
        /// pair into OutputLines, then clears all picks. Any exception, including an unparsable
        /// date inside GenerateCommand, is reported as a warning. In that case the picks are kept,
        /// and lines added before the failure stay in OutputLines until the next display update
        /// shows them.
        /// </summary>
        private void Add_Schedule_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                if (SelectedProducts.Count == 0)
                {
                    NotificationService.Notifications.Raise("Please select at least one product.", NotificationService.AlertLevel.Warning, "STCM Alert", null, false, true);
                    return;
                }

                if (SelectedComputerCollections.Count == 0 && SelectedUserCollections.Count == 0)
                {
                    NotificationService.Notifications.Raise("Please select at least one collection.", NotificationService.AlertLevel.Warning, "STCM Alert", null, false, true);
                    return;
                }

                // Only the available date is required. An empty deadline is copied from it just
                // below, so both dates are equal by default.
                if (string.IsNullOrEmpty(AvailableDate.Text))
                {
                    NotificationService.Notifications.Raise("Please enter the Available Date.", NotificationService.AlertLevel.Warning, "STCM Alert", null, false, true);
                    return;
                }

                if (string.IsNullOrEmpty(DeadlineDate.Text))
                {
                    DeadlineDate.Text = AvailableDate.Text;
                }

                // Defaults are used when a combo box has no selection. They feed the template id
                // in the same way as real choices.
                string selectedType = "Application";
                if (ProductType_ComboBox.SelectedItem is ComboBoxItem selectedItem)
                {
                    selectedType = selectedItem.Content.ToString();
                }

                string selectedAction = "Install";
                if (DeployAction.SelectedItem is ComboBoxItem actionItem)
                {
                    selectedAction = actionItem.Content.ToString();
                }

                string selectedPurpose = "Available";
                if (DeployPurpose.SelectedItem is ComboBoxItem purposeItem)
                {
                    selectedPurpose = purposeItem.Content.ToString();
                }

                // Spaces are removed only from the type. For example "Task Sequence", "Install"
                // and "Required" give "TaskSequenceInstallRequired", so a template must exist
                // under exactly that id.
                string templateId = selectedType.Replace(" ", "") + selectedAction + selectedPurpose;

                DeploymentTemplateSetting template = TemplateManager.GetTemplateById(templateId);

                if (template == null)
                {
                    NotificationService.Notifications.Raise($"No matching template found for {templateId} ({selectedType} - {selectedAction} - {selectedPurpose})",NotificationService.AlertLevel.Warning, "STCM Alert", null, false, true);
                    return;
                }

                // Order is product-major, with device collections before user collections. For
                // example 2 products, 3 device collections and 1 user collection give 8 lines: 4
                // for the first product, then 4 for the second.
                foreach (var product in SelectedProducts)
                {
                    foreach (var computerCollection in SelectedComputerCollections)
                    {
                        string command = GenerateCommand(template, product, computerCollection);
                        OutputLines.Add($"[{template.Name}] {command}");
                    }

                    foreach (var userCollection in SelectedUserCollections)
                    {
                        string command = GenerateCommand(template, product, userCollection);
                        OutputLines.Add($"[{template.Name}] {command}");
                    }
                }

                UpdateOutputDisplay();
                NotificationService.Notifications.Raise("Schedule(s) added to output.", NotificationService.AlertLevel.Info, "STCM Alert", null, false, true);

                // List box selections are cleared first, which trims the Selected lists through
                // UpdateSelectedItems. The Clear calls after that drop any picks that were hidden
                // by a search.
                Product_Display_Listbox.SelectedItems.Clear();
                Computer_Collections_Display_Listbox.SelectedItems.Clear();
                User_Collections_Display_Listbox.SelectedItems.Clear();
                SelectedProducts.Clear();
                SelectedComputerCollections.Clear();
                SelectedUserCollections.Clear();
            }
            catch (Exception ex)
            {
                NotificationService.Notifications.Raise($"Error adding schedule.\r\n{ex.Message}", NotificationService.AlertLevel.Warning, "STCM Alert", null, false, true);
            }
        }

        /// <summary>
        /// Fills every placeholder in the template for one product and collection pair. It reads
        /// the product type, dates, times, time base, action and purpose directly from the controls
        /// rather than taking them as arguments.
        /// </summary>
        private string GenerateCommand(DeploymentTemplateSetting template, List_Info product, List_Info collection)
        {
            bool isApp = ProductType_ComboBox.SelectedItem is ComboBoxItem selectedItem && selectedItem.Content.ToString() == "Application";
            // Applications get the combo text as it stands. Other types get a bare PowerShell
            // boolean: "$true" when the text is "UTC", otherwise "$false".
            string timeBase = isApp ? TimeBaseOn.Text : (TimeBaseOn.Text == "UTC" ? "$true" : "$false");
            // For non-application types the quotes around {TimeBase} are removed, so a template
            // part such as "'{TimeBase}'" becomes $true rather than the string '$true'.
            string processedTemplate = isApp
                ? template.Template
                : template.Template.Replace("'{TimeBase}'", "{TimeBase}");

            // Placeholders are plain text replacements, so anything not listed stays literally in
            // the command. ProgramName is only filled for packages. For other types it is null,
            // and string.Replace with a null value removes {ProgramName}. The dates are read in the
            // month-first form that the date buttons write, whatever the culture's own order, and
            // unparsable text throws. The caller's catch reports that error.
            return processedTemplate.Replace("{ProductName}", product.Name)
                                    .Replace("{ProgramName}", product.ProgramName)
                                    .Replace("{CollectionID}", collection.ItemID)
                                    .Replace("{CollectionName}", collection.Name)
                                    .Replace("{AvailableDate}", DateTime.ParseExact(AvailableDate.Text, "M/d/yyyy", CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces).Date.ToShortDateString())
                                    .Replace("{AvailableTime}", AvailableTime.Text)
                                    .Replace("{DeadlineDate}", DateTime.ParseExact(DeadlineDate.Text, "M/d/yyyy", CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces).Date.ToShortDateString())
                                    .Replace("{DeadlineTime}", DeadlineTime.Text)
                                    .Replace("{TimeBase}", timeBase)
                                    .Replace("{DeployAction}", DeployAction.Text)
                                    .Replace("{DeployPurpose}", DeployPurpose.Text);
        }

        /// <summary>
        /// Rebuilds the output box from OutputLines in full each time, so the box always mirrors
        /// the list in order.
        /// </summary>
        private void UpdateOutputDisplay()
        {
            Output_Display_Listbox.Items.Clear();
            foreach (var line in OutputLines)
            {
                Output_Display_Listbox.Items.Add(line);
            }
        }

        /// <summary>
        /// Copies OutputLines to the clipboard with the name prefix stripped from each line, joined
        /// by newlines and followed by a closing Write-Host line. OutputLines itself is left
        /// unchanged, so the same script can be copied again. A clipboard failure is caught and
        /// reported.
        /// </summary>
        private void Copy_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (OutputLines.Count == 0)
                {
                    NotificationService.Notifications.Raise("No commands to copy.", NotificationService.AlertLevel.Info, "STCM Alert", null, false, true);
                    return;
                }

                // Clean each output line before joining
                List<string> cleanedCommands = new List<string>();
                foreach (var line in OutputLines)
                {
                    string cleanedLine = Regex.Replace(line, @"^\[\d+:\s*\[.*?\]\s*", ""); // Remove [###: [templatename]
                    // Strips the leading "[name] " prefix alone. For example,
                    // "[AppInstallAvailable] New-X -Name 'A [x64]'" becomes "New-X -Name 'A [x64]'".
                    cleanedLine = Regex.Replace(cleanedLine, @"^\[[^\]]*\]\s*", "");

                    // The cleaned text goes into a separate list, so the prefixed lines in
                    // OutputLines are unchanged.
                    cleanedCommands.Add(cleanedLine);
                }

                // Copy the cleaned output to clipboard
                Clipboard.SetText(string.Join(Environment.NewLine, cleanedCommands) + Environment.NewLine + "Write-Host 'Scheduling Complete!'");
                NotificationService.Notifications.Raise("Script copied to clipboard.", NotificationService.AlertLevel.Info, "STCM Alert", null, false, true);

                // Clear selections but keep output
                Product_Display_Listbox.SelectedItems.Clear();
                Computer_Collections_Display_Listbox.SelectedItems.Clear();
                User_Collections_Display_Listbox.SelectedItems.Clear();
                SelectedProducts.Clear();
                SelectedComputerCollections.Clear();
                SelectedUserCollections.Clear();
            }
            catch (Exception ex)
            {
                NotificationService.Notifications.Raise($"Error copying to clipboard.\r\n{ex.Message}", NotificationService.AlertLevel.Warning, "STCM Alert", null, false, true);
            }
        }

        /// <summary>
        /// Empties the generated commands only. Picks, lists and date fields are kept.
        /// </summary>
        private void Clear_Output_Click(object sender, RoutedEventArgs e)
        {
            OutputLines.Clear();
            UpdateOutputDisplay();
            NotificationService.Notifications.Raise("Output cleared.", NotificationService.AlertLevel.Info, "STCM Alert", null, false, true);
        }

        /// <summary>
        /// Clears list box selections before the Selected lists. The first step updates the lists
        /// through SelectionChanged, and the second removes picks that were hidden by a search.
        /// </summary>
        private void Clear_Selection_Click(object sender, RoutedEventArgs e)
        {
            Product_Display_Listbox.SelectedItems.Clear();
            Computer_Collections_Display_Listbox.SelectedItems.Clear();
            User_Collections_Display_Listbox.SelectedItems.Clear();
            SelectedProducts.Clear();
            SelectedComputerCollections.Clear();
            SelectedUserCollections.Clear();
        }

        /// <summary>
        /// Resets the form without discarding the cached query results. Product and collection data
        /// stay loaded, so choosing a type or searching refills the boxes without a new query.
        /// </summary>
        private void Clear_Form_Click(object sender, RoutedEventArgs e)
        {
            OutputLines.Clear();
            UpdateOutputDisplay();
            SelectedProducts.Clear();
            SelectedComputerCollections.Clear();
            SelectedUserCollections.Clear();

            Computer_Collections_Display_Listbox.Items.Clear();
            Computer_Collections_Display_Listbox.SelectedItems.Clear();

            User_Collections_Display_Listbox.Items.Clear();
            User_Collections_Display_Listbox.SelectedItems.Clear();

            // SelectedIndex is set to -1 before Items.Clear. Clearing the items also drops any
            // selection, and SelectionChanged leaves the Selected lists, already empty, unchanged.
            Product_Display_Listbox.SelectedIndex = -1;
            Product_Search_TextBox.Text = "";
            Collection_Search_TextBox.Text = "";

            // Setting index 0 can raise ProductType_ComboBox_SelectionChanged, which refills the
            // product box or starts a query. The Items.Clear after it empties the box again, but a
            // query started here still refills it when it completes.
            ProductType_ComboBox.SelectedIndex = 0;
            Product_Display_Listbox.Items.Clear();

            TimeBaseOn.SelectedIndex = 0;
            DeployAction.SelectedIndex = 0;
            DeployPurpose.SelectedIndex = 0;
            // Set before Reset_Deadlines, which copies this time into both time boxes.
            BaseTime.Text = "6:00 PM";

            Reset_Deadlines();
        }

        // Refresh Collections
        private void Refresh_Computer_Collections_Button_Click(object sender, RoutedEventArgs e)
        {
            Refresh_Computer_Collection_List();
        }

        private void Refresh_User_Collections_Button_Click(object sender, RoutedEventArgs e)
        {
            Refresh_User_Collection_List();
        }

        /// <summary>
        /// Clears the picks and the box, posts a notice and starts a new worker. Each click starts
        /// its own worker, so with overlapping refreshes the last one to finish sets the list.
        /// </summary>
        private void Refresh_Computer_Collection_List()
        {
            SelectedComputerCollections.Clear();
            Computer_Collections_Display_Listbox.Items.Clear();
            NotificationService.Notifications.Raise($"Refreshing Computer Collection List", NotificationService.AlertLevel.Info, "STCM Alert", null, false, true);

            var worker = new BackgroundWorker();
            worker.DoWork += Computer_CollectionRefresher_DoWork;
            worker.RunWorkerCompleted += Computer_CollectionRefresher_RunWorkerCompleted;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that started it, here the UI thread, so list
        /// boxes can be updated. Both collection boxes are rebuilt even after an error, from
        /// whatever list is cached.
        /// </summary>
        private void Computer_CollectionRefresher_RunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                NotificationService.Notifications.Raise($"Error refreshing Computer Collection List.\r\n{e.Error.Message}", NotificationService.AlertLevel.Warning, "STCM Alert", null, false, true);
            }

            Filter_Collections();
        }

        /// <summary>
        /// Runs on a worker thread and touches no controls. When no site connection exists it
        /// returns without replacing the list, so the old contents are shown again. A query error
        /// leaves the old list in place and reaches the completion handler as e.Error.
        /// </summary>
        private void Computer_CollectionRefresher_DoWork(object? sender, DoWorkEventArgs e)
        {
            if (MECM_Tools_Class.isMECM_Connected() == false) { return; }

            List<List_Info> collections = new List<List_Info>();

            //Query for all Device Collections in the environment, Comment included
            foreach (WqlResultObject result in MECM_Tools_Class.MECMConnection.QueryProcessor.ExecuteQuery("SELECT * FROM SMS_Collection WHERE CollectionType = 2 ORDER BY Name") as WqlQueryResultsObject)
            {
                // Name and ItemID are what GenerateCommand substitutes. DisplayName adds the
                // member count, for example "Servers - (42)", and is what the search matches
                // against.
                List_Info info = new()
                {
                    Name = result.PropertyList["Name"] ?? "",
                    DisplayName = result.PropertyList["Name"] + " - (" + result.PropertyList["MemberCount"] + ")",
                    ItemID = result.PropertyList["CollectionID"] ?? "",
                    ToolTip = result.PropertyList["Comment"] ?? ""
                };

                collections.Add(info);
            }

            // The whole list is replaced only after the loop, so the UI thread never sees a partly
            // filled list.
            Computer_CollectionList = collections;
        }

        /// <summary>
        /// Same flow as the computer refresh, for the user collection box and
        /// SelectedUserCollections.
        /// </summary>
        private void Refresh_User_Collection_List()
        {
            SelectedUserCollections.Clear();
            User_Collections_Display_Listbox.Items.Clear();
            NotificationService.Notifications.Raise($"Refreshing User Collection List", NotificationService.AlertLevel.Info, "STCM Alert", null, false, true);

            var worker = new BackgroundWorker();
            worker.DoWork += User_CollectionRefresher_DoWork;
            worker.RunWorkerCompleted += User_CollectionRefresher_RunWorkerCompleted;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Rebuilds both collection boxes with the current search text, not only the user box.
        /// </summary>
        private void User_CollectionRefresher_RunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                NotificationService.Notifications.Raise($"Error refreshing User Collection List.\r\n{e.Error.Message}", NotificationService.AlertLevel.Warning, "STCM Alert", null, false, true);
            }

            Filter_Collections();
        }

        /// <summary>
        /// Same as the device collection query except for the collection type filter. It also
        /// returns without change when not connected.
        /// </summary>
        private void User_CollectionRefresher_DoWork(object? sender, DoWorkEventArgs e)
        {
            if (MECM_Tools_Class.isMECM_Connected() == false) { return; }

            List<List_Info> collections = new List<List_Info>();

            //Query for all User Collections in the environment, Comment included
            foreach (WqlResultObject result in MECM_Tools_Class.MECMConnection.QueryProcessor.ExecuteQuery("SELECT * FROM SMS_Collection WHERE CollectionType = 1 ORDER BY Name") as WqlQueryResultsObject)
            {
                List_Info info = new()
                {
                    Name = result.PropertyList["Name"] ?? "",
                    DisplayName = result.PropertyList["Name"] + " - (" + result.PropertyList["MemberCount"] + ")",
                    ItemID = result.PropertyList["CollectionID"] ?? "",
                    ToolTip = result.PropertyList["Comment"] ?? ""
                };

                collections.Add(info);
            }

            // Replaced only after the loop completes, for the same reason as the device list.
            User_CollectionList = collections;
        }

        // Refresh Products
        private void Refresh_Application_List()
        {
            SelectedProducts.Clear();
            Product_Display_Listbox.Items.Clear();
            NotificationService.Notifications.Raise($"Refreshing Applications List", NotificationService.AlertLevel.Info, "STCM Alert", null, false, true);

            var worker = new BackgroundWorker();
            worker.DoWork += ApplicationRefresher_DoWork;
            worker.RunWorkerCompleted += ApplicationRefresher_RunWorkerCompleted;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Repopulates the product box from the applications list even if the combo box has since
        /// switched to another type.
        /// </summary>
        private void ApplicationRefresher_RunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                NotificationService.Notifications.Raise($"Error refreshing Applications List.\r\n{e.Error.Message}", NotificationService.AlertLevel.Warning, "STCM Alert", null, false, true);
            }

            PopulateProductListBox(ApplicationsList);
        }

        /// <summary>
        /// Names with the _DECOM_ pattern are filtered out. ItemID holds CI_UniqueID for
        /// applications, and DisplayName adds SoftwareVersion in parentheses.
        /// </summary>
        private void ApplicationRefresher_DoWork(object? sender, DoWorkEventArgs e)
        {
            if (MECM_Tools_Class.isMECM_Connected() == false) { return; }

            List<List_Info> applications = new List<List_Info>();

            foreach (WqlResultObject result in MECM_Tools_Class.MECMConnection.QueryProcessor.ExecuteQuery("SELECT * FROM SMS_Application WHERE LocalizedDisplayName NOT LIKE '%_DECOM_%' AND IsLatest = 'TRUE' ORDER BY LocalizedDisplayName") as WqlQueryResultsObject)
            {
                List_Info info = new()
                {
                    Name = result.PropertyList["LocalizedDisplayName"] ?? "",
                    DisplayName = result.PropertyList["LocalizedDisplayName"] + " - (" + result.PropertyList["SoftwareVersion"] + ")",
                    ItemID = result.PropertyList["CI_UniqueID"] ?? "",
                    ToolTip = result.PropertyList["LocalizedDescription"] ?? ""
                };

                applications.Add(info);
            }

            // Swapped in whole once the query has been read.
            ApplicationsList = applications;
        }

        private void Refresh_Package_List()
        {
            SelectedProducts.Clear();
            Product_Display_Listbox.Items.Clear();
            NotificationService.Notifications.Raise($"Refreshing Packages List", NotificationService.AlertLevel.Info, "STCM Alert", null, false, true);

            var worker = new BackgroundWorker();
            worker.DoWork += PackageRefresher_DoWork;
            worker.RunWorkerCompleted += PackageRefresher_RunWorkerCompleted;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Repopulates the product box from the packages list, whatever type is selected at
        /// completion.
        /// </summary>
        private void PackageRefresher_RunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                NotificationService.Notifications.Raise($"Error refreshing Packages List.\r\n{e.Error.Message}", NotificationService.AlertLevel.Warning, "STCM Alert", null, false, true);
            }

            PopulateProductListBox(PackagesList);
        }

        /// <summary>
        /// Queries programs rather than packages, so a package with two programs gives two entries.
        /// They share PackageID but differ in ProgramName and display, for example "Pkg:Install -
        /// (1.0)". This is the only query that sets ProgramName, which GenerateCommand uses for
        /// {ProgramName}.
        /// </summary>
        private void PackageRefresher_DoWork(object? sender, DoWorkEventArgs e)
        {
            if (MECM_Tools_Class.isMECM_Connected() == false) { return; }

            List<List_Info> packages = new List<List_Info>();

            foreach (WqlResultObject result in MECM_Tools_Class.MECMConnection.QueryProcessor.ExecuteQuery("SELECT * FROM SMS_Program WHERE PackageName NOT LIKE '%_DECOM_%' ORDER BY PackageName") as WqlQueryResultsObject)
            {
                List_Info info = new()
                {
                    Name = result.PropertyList["PackageName"] ?? "",
                    DisplayName = result.PropertyList["PackageName"] + ":" + result.PropertyList["ProgramName"] + " - (" + result.PropertyList["PackageVersion"] + ")",
                    ItemID = result.PropertyList["PackageID"] ?? "",
                    ProgramName = result.PropertyList["ProgramName"] ?? "",
                    ToolTip = result.PropertyList["Description"] ?? ""
                };

                packages.Add(info);
            }

            // Swapped in whole once the query has been read.
            PackagesList = packages;
        }

        private void Refresh_TaskSequence_List()
        {
            SelectedProducts.Clear();
            Product_Display_Listbox.Items.Clear();
            NotificationService.Notifications.Raise($"Refreshing Task Sequences List", NotificationService.AlertLevel.Info, "STCM Alert", null, false, true);

            var worker = new BackgroundWorker();
            worker.DoWork += TaskSequenceRefresher_DoWork;
            worker.RunWorkerCompleted += TaskSequenceRefresher_RunWorkerCompleted;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Repopulates the product box from the task sequence list, whatever type is selected at
        /// completion.
        /// </summary>
        private void TaskSequenceRefresher_RunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                NotificationService.Notifications.Raise($"Error refreshing Task Sequences List.\r\n{e.Error.Message}", NotificationService.AlertLevel.Warning, "STCM Alert", null, false, true);
            }

            PopulateProductListBox(TaskSequencesList);
        }

        /// <summary>
        /// DisplayName is the bare name with no version suffix, and ItemID is the PackageID.
        /// </summary>
        private void TaskSequenceRefresher_DoWork(object? sender, DoWorkEventArgs e)
        {
            if (MECM_Tools_Class.isMECM_Connected() == false) { return; }

            List<List_Info> taskSequences = new List<List_Info>();

            foreach (WqlResultObject result in MECM_Tools_Class.MECMConnection.QueryProcessor.ExecuteQuery("SELECT * FROM SMS_TaskSequencePackage WHERE Name NOT LIKE '%_DECOM_%' ORDER BY Name") as WqlQueryResultsObject)
            {
                List_Info info = new()
                {
                    Name = result.PropertyList["Name"] ?? "",
                    DisplayName = result.PropertyList["Name"] ?? "",
                    ItemID = result.PropertyList["PackageID"] ?? "",
                    ToolTip = result.PropertyList["Description"] ?? ""
                };

                taskSequences.Add(info);
            }

            // Swapped in whole once the query has been read.
            TaskSequencesList = taskSequences;
        }

        // Date/Time Handling
        private void Reset_Deadlines()
        {
            // In a custom format, '/' is replaced by the current culture's date separator. The
            // text is later read back in the same format and culture.
            AvailableDate.Text = DateTime.Today.ToString("MM/dd/yyyy");
            // Both times are copied from BaseTime, so changing BaseTime affects only later resets
            // and button presses.
            AvailableTime.Text = BaseTime.Text;

            DeadlineDate.Text = DateTime.Today.ToString("MM/dd/yyyy");
            DeadlineTime.Text = BaseTime.Text;
        }

        private void SetAvailableToday_Click(object sender, RoutedEventArgs e)
        {
            // Only the date part of Now is written. The time box takes BaseTime, not the current
            // time.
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
            // The first Tuesday or Thursday strictly after today. See GetNextCABDay.
            AvailableDate.Text = GetNextCABDay(DateTime.Now, 1).ToString("MM/dd/yyyy");
            AvailableTime.Text = BaseTime.Text;
        }

        private void SetAvailableSecondCAB_Click(object sender, RoutedEventArgs e)
        {
            // The second such day after today. For example, from a Monday this is Thursday, three
            // days later.
            AvailableDate.Text = GetNextCABDay(DateTime.Now, 2).ToString("MM/dd/yyyy");
            AvailableTime.Text = BaseTime.Text;
        }

        private void SetDeadlineToday_Click(object sender, RoutedEventArgs e)
        {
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
            DeadlineDate.Text = GetNextCABDay(DateTime.Now, 1).ToString("MM/dd/yyyy");
            DeadlineTime.Text = BaseTime.Text;
        }

        private void SetDeadlineSecondCAB_Click(object sender, RoutedEventArgs e)
        {
            DeadlineDate.Text = GetNextCABDay(DateTime.Now, 2).ToString("MM/dd/yyyy");
            DeadlineTime.Text = BaseTime.Text;
        }

        /// <summary>
        /// Counts Tuesdays and Thursdays strictly after start and returns the one at position
        /// occurrence. From a Tuesday, occurrence 1 gives Thursday and 2 gives the next Tuesday.
        /// From a Monday, 1 gives the next day. The time of day in start is carried through. An
        /// occurrence of zero or less skips the loop and returns the day after start.
        /// </summary>
        private DateTime GetNextCABDay(DateTime start, int occurrence)
        {
            int count = 0;
            DateTime date = start.AddDays(1); // Start from tomorrow
            while (count < occurrence)
            {
                if (date.DayOfWeek == DayOfWeek.Tuesday || date.DayOfWeek == DayOfWeek.Thursday)
                {
                    count++;
                    if (count == occurrence)
                        return date;
                }
                date = date.AddDays(1);
            }
            return date;
        }

        /// <summary>
        /// Plain value holder for one list entry. Being a struct, Contains and Remove in the
        /// Selected lists compare it by field values, so two entries with identical fields count as
        /// the same pick. Fields a query does not set stay null, as ProgramName does for everything
        /// except packages.
        /// </summary>
        struct List_Info
        {
            public string DisplayName { get; set; }
            public string Name { get; set; }
            public string ProgramName { get; set; }
            public string ItemID { get; set; }
            public string ToolTip { get; set; }
            public string Version { get; set; }
            public string Path { get; set; }

        }
    }
}
