/*
 * Shows the stored contacts in a list and lets the user add one through prompts, import one from
 * the device address book, edit it, delete it or mark it as primary. Every change goes through
 * DatabaseHelper.Database and is followed by LoadContacts. LoadContacts refetches all rows and
 * refills the one ObservableCollection bound to ContactsListView, so after each change the list
 * shows what the database returns. The dialogs use DisplayPromptAsync and DisplayActionSheet, or
 * pages built in code and pushed modally. Most flows wrap their database work in try/catch and
 * report failures in an alert.
 */
using liangleme.Data;
using Microsoft.Maui.Controls;
using System.Linq;
using Contact = liangleme.Data.Contact;
using DeviceContacts = Microsoft.Maui.ApplicationModel.Communication.Contacts;
using DeviceContact = Microsoft.Maui.ApplicationModel.Communication.Contact;

namespace liangleme
{
    public partial class ContactsPage : ContentPage
    {
        /// <summary>
        /// Single collection bound once as the list's ItemsSource. It is emptied and refilled
        /// rather than replaced, so the binding stays attached to the same instance.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<Contact> _contacts;
        /// <summary>
        /// Contact most recently tapped in the list, set in OnContactSelected.
        /// </summary>
        private Contact _selectedContact;

        public ContactsPage()
        {
            InitializeComponent();
            // Creating and binding the collection before the first load lets rows added by
            // LoadContacts appear without reassigning ItemsSource.
            _contacts = new System.Collections.ObjectModel.ObservableCollection<Contact>();
            ContactsListView.ItemsSource = _contacts;
            // Starts the first load without awaiting it, since a constructor cannot await.
            // OnAppearing loads again when the page is shown.
            LoadContacts();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Reloads each time the page appears, so the list reflects the database at that
            // moment.
            await LoadContacts();
        }

        private async Task LoadContacts()
        {
            try
            {
                // The fetch happens before Clear, so if the query throws, the previously shown
                // contacts stay and only the alert appears.
                var contacts = await DatabaseHelper.Database.GetAllContactsAsync();
                _contacts.Clear();
                foreach (var contact in contacts)
                {
                    _contacts.Add(contact);
                }
                
                // The empty-state panel shows only when the fetch returned no rows, for example
                // after the last contact is deleted.
                EmptyStateLayout.IsVisible = _contacts.Count == 0;
            }
            catch (Exception ex)
            {
                await DisplayAlert("错误", $"加载联系人失败：{ex.Message}", "确定");
            }
        }

        private async void OnAddContactClicked(object sender, EventArgs e)
        {
            // 显示操作菜单：自己添加或导入通讯录
            var action = await DisplayActionSheet(
                "添加联系人",
                "取消",
                null,
                "手动添加",
                "从通讯录导入");

            // The action sheet returns the text of the tapped button, so these comparisons must
            // match the button strings above exactly. Cancel matches neither branch and nothing
            // happens.
            if (action == "手动添加")
            {
                await ShowAddContactDialog();
            }
            else if (action == "从通讯录导入")
            {
                await ImportFromContacts();
            }
        }

        private async void OnContactSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // The pattern check also skips the null selection that is raised when the selection is
            // cleared below.
            if (e.SelectedItem is Contact contact)
            {
                _selectedContact = contact;
                await ShowEditContactDialog(contact);
                // Clearing the selection after the dialog lets the same contact be tapped again.
                // Tapping a row that is still selected would raise no change event.
                ContactsListView.SelectedItem = null; // 清除选择
            }
        }

        private async Task ShowAddContactDialog()
        {
            try
            {
                // 首先输入联系人姓名
                var name = await DisplayPromptAsync(
                    "添加联系人", 
                    "请输入联系人姓名：", 
                    "下一步", 
                    "取消", 
                    "联系人姓名");

                // DisplayPromptAsync returns null on cancel, and blank input is treated the same
                // way, so either one ends the flow with nothing saved.
                if (string.IsNullOrWhiteSpace(name))
                    return;

                // 然后输入联系人号码
                var phoneNumber = await DisplayPromptAsync(
                    "添加联系人", 
                    "请输入联系人号码：", 
                    "下一步", 
                    "取消", 
                    "联系人号码", 
                    keyboard: Keyboard.Telephone);

                if (string.IsNullOrWhiteSpace(phoneNumber))
                    return;

                // 最后询问是否设为主联系人
                var isPrimaryAction = await DisplayActionSheet(
                    "主联系人设置", 
                    "取消", 
                    null, 
                    "设为主联系人", 
                    "不设为主联系人");

                // 处理取消操作
                if (isPrimaryAction == "取消")
                    return;

                // Only the exact text 设为主联系人 sets the flag. 不设为主联系人 gives false.
                var isPrimary = isPrimaryAction == "设为主联系人";

                // SortOrder is one past the number of contacts currently shown. For example, with
                // 2 listed the new contact gets 3. The name and number are stored trimmed.
                var newContact = new Contact
                {
                    Name = name.Trim(),
                    PhoneNumber = phoneNumber.Trim(),
                    IsPrimary = isPrimary,
                    SortOrder = _contacts.Count + 1
                };

                await DatabaseHelper.Database.AddContactAsync(newContact);
                // Reloading before the success alert means the new row is already in the list
                // behind it.
                await LoadContacts();
                await DisplayAlert("成功", "联系人添加成功", "确定");
            }
            catch (Exception ex)
            {
                await DisplayAlert("错误", $"添加联系人失败：{ex.Message}", "确定");
            }
        }

        private async Task ShowEditContactDialog(Contact contact)
        {
            var action = await DisplayActionSheet(
                "联系人操作", 
                "取消", 
                null, 
                "编辑信息",
                "设为主联系人",
                "删除联系人");

            // Branches on the returned button text. Cancel matches no case, so the method returns
            // with nothing changed.
            switch (action)
            {
                case "编辑信息":
                    await ShowEditContactInfoDialog(contact);
                    break;
                case "设为主联系人":
                    try
                    {
                        // 先将其他联系人的主联系人标记取消
                        var allContacts = await DatabaseHelper.Database.GetAllContactsAsync();
                        // Every stored contact is cleared first, including the chosen one as
                        // fetched, and the flag is set afterwards. When all updates succeed this
                        // leaves exactly one primary. In the reverse order the loop would reset
                        // the chosen contact too. A failure partway through leaves some flags
                        // cleared and goes to the catch.
                        foreach (var c in allContacts)
                        {
                            c.IsPrimary = false;
                            await DatabaseHelper.Database.UpdateContactAsync(c);
                        }
                        
                        // 设置当前联系人为主联系人
                        contact.IsPrimary = true;
                        await DatabaseHelper.Database.UpdateContactAsync(contact);
                        
                        await LoadContacts();
                        await DisplayAlert("成功", "已将联系人设为主联系人", "确定");
                    }
                    catch (Exception ex)
                    {
                        await DisplayAlert("错误", $"设置主联系人失败：{ex.Message}", "确定");
                    }
                    break;
                case "删除联系人":
                    var confirm = await DisplayAlert(
                        "确认删除", 
                        "确定要删除该联系人吗？", 
                        "删除", 
                        "取消");

                    // DisplayAlert with two buttons returns true only for the accept button, so
                    // only 删除 goes on to the delete.
                    if (confirm)
                    {
                        try
                        {
                            // The row is removed by its Id, and the reload then drops it from the
                            // list.
                            await DatabaseHelper.Database.DeleteContactAsync(contact.Id);
                            await LoadContacts();
                            await DisplayAlert("成功", "联系人已删除", "确定");
                        }
                        catch (Exception ex)
                        {
                            await DisplayAlert("错误", $"删除联系人失败：{ex.Message}", "确定");
                        }
                    }
                    break;
            }
        }

        private async Task ShowEditContactInfoDialog(Contact contact)
        {
            // The controls start with the contact's current values. The contact object itself is
            // not touched until Save passes validation.
            var nameEntry = new Entry { Text = contact.Name, Placeholder = "联系人姓名" };
            var phoneEntry = new Entry { Text = contact.PhoneNumber, Placeholder = "联系人号码", Keyboard = Keyboard.Telephone };
            var isPrimarySwitch = new Switch { IsToggled = contact.IsPrimary };

            var dialogContent = new StackLayout
            {
                Spacing = 15,
                Padding = 20,
                Children =
                {
                    new Label { Text = "编辑联系人", FontSize = 18, FontAttributes = FontAttributes.Bold },
                    nameEntry,
                    phoneEntry,
                    new HorizontalStackLayout
                    {
                        Spacing = 10,
                        VerticalOptions = LayoutOptions.Center,
                        Children =
                        {
                            isPrimarySwitch,
                            new Label { Text = "设为主联系人", VerticalOptions = LayoutOptions.Center }
                        }
                    }
                }
            };

            // 以模态页显示编辑表单（与导入列表相同），点击保存或取消后关闭
            var editResult = new TaskCompletionSource<bool>();
            // The TaskCompletionSource turns the toolbar taps into an awaitable result: Save
            // completes it with true and Cancel with false. TrySetResult ignores any tap after the
            // first instead of throwing.
            var saveItem = new ToolbarItem { Text = "保存" };
            saveItem.Clicked += (sender, e) => editResult.TrySetResult(true);
            var cancelItem = new ToolbarItem { Text = "取消" };
            cancelItem.Clicked += (sender, e) => editResult.TrySetResult(false);
            await Navigation.PushModalAsync(new NavigationPage(new ContentPage
            {
                Title = "编辑联系人",
                Content = dialogContent,
                ToolbarItems = { saveItem, cancelItem }
            }));
            // Waits here until a toolbar item is tapped. The modal is then popped before
            // validation, so an entry that is rejected below closes the form and its edits are
            // dropped.
            var result = await editResult.Task;
            await Navigation.PopModalAsync();
            if (result)
            {
                // Blank name or number shows a hint and returns, leaving the stored contact
                // unchanged.
                if (string.IsNullOrWhiteSpace(nameEntry.Text))
                {
                    await DisplayAlert("提示", "请输入联系人姓名", "确定");
                    return;
                }
                if (string.IsNullOrWhiteSpace(phoneEntry.Text))
                {
                    await DisplayAlert("提示", "请输入联系人号码", "确定");
                    return;
                }

                try
                {
                    // The text is stored as typed, without trimming.
                    contact.Name = nameEntry.Text;
                    contact.PhoneNumber = phoneEntry.Text;
                    
                    // 处理主联系人标记
                    if (isPrimarySwitch.IsToggled)
                    {
                        // 取消其他主联系人
                        var allContacts = await DatabaseHelper.Database.GetAllContactsAsync();
                        // Same clear-then-set order as in ShowEditContactDialog. Every stored row
                        // is unflagged and saved, then this contact gets the flag and is saved
                        // once below with its new name and number.
                        foreach (var c in allContacts)
                        {
                            c.IsPrimary = false;
                            await DatabaseHelper.Database.UpdateContactAsync(c);
                        }
                        contact.IsPrimary = true;
                    }
                    else
                    {
                        // With the switch off, only this contact's flag is removed and the others
                        // are left alone, so afterwards no contact may be primary.
                        contact.IsPrimary = false;
                    }
                    
                    await DatabaseHelper.Database.UpdateContactAsync(contact);
                    await LoadContacts();
                    await DisplayAlert("成功", "联系人信息已更新", "确定");
                }
                catch (Exception ex)
                {
                    await DisplayAlert("错误", $"更新联系人失败：{ex.Message}", "确定");
                }
            }
        }

        private async Task ImportFromContacts()
        {
            try
            {
                // 检查权限
                var status = await Permissions.RequestAsync<Permissions.ContactsRead>();

                // Any status other than Granted stops the import. The user can jump to the app's
                // permission settings, but the method returns either way, so the import must be
                // started again after granting.
                if (status != PermissionStatus.Granted)
                {
                    if (await DisplayAlert("权限不足", "需要联系人读取权限才能导入联系人", "前往设置", "取消"))
                    {
                        await Services.PermissionService.OpenAppPermissionSettingsAsync();
                    }
                    return;
                }

                // 获取设备联系人
                var contacts = await DeviceContacts.Default.GetAllAsync();
                
                // A null or empty result from the device ends the flow with a notice before any
                // picker is built.
                if (contacts == null || !contacts.Any())
                {
                    await DisplayAlert("提示", "设备通讯录中没有联系人", "确定");
                    return;
                }

                // 按姓名排序
                var sortedContacts = contacts.OrderBy(c => c.DisplayName).ToList();
                
                // 创建可观察集合用于搜索
                var observableContacts = new System.Collections.ObjectModel.ObservableCollection<DeviceContact>(sortedContacts);
                
                // 创建搜索框
                var searchBar = new SearchBar
                {
                    Placeholder = "搜索联系人...",
                    Margin = new Thickness(10, 10, 10, 0)
                };
                
                // Each text change rebuilds the bound collection from the full sorted snapshot.
                // The term is trimmed and lowercased and matched as a substring against the
                // display name or any phone number. For example, typing " LI " searches for "li"
                // and keeps a contact named "Alice". A missing name or phone list counts as no
                // match.
                searchBar.TextChanged += (sender, e) =>
                {
                    var searchText = e.NewTextValue?.Trim().ToLower() ?? string.Empty;
                    
                    // 清空并重新填充集合
                    observableContacts.Clear();
                    
                    // A blank term restores the whole list in its sorted order.
                    if (string.IsNullOrWhiteSpace(searchText))
                    {
                        // 无搜索词，显示所有联系人
                        foreach (var contact in sortedContacts)
                        {
                            observableContacts.Add(contact);
                        }
                    }
                    else
                    {
                        // 搜索匹配的联系人
                        foreach (var contact in sortedContacts)
                        {
                            // 按姓名或电话号码匹配
                            if ((contact.DisplayName?.ToLower().Contains(searchText) ?? false) ||
                                (contact.Phones?.Any(p => p.PhoneNumber?.ToLower().Contains(searchText) ?? false) ?? false))
                            {
                                observableContacts.Add(contact);
                            }
                        }
                    }
                };
                
                // 创建联系人选择器
                var contactPicker = new ListView
                {
                    ItemsSource = observableContacts,
                    HasUnevenRows = true,
                    ItemTemplate = new DataTemplate(() =>
                    {
                        var displayNameLabel = new Label { FontAttributes = FontAttributes.Bold, FontSize = 16 };
                        displayNameLabel.SetBinding(Label.TextProperty, "DisplayName");
                        
                        var phoneNumberLabel = new Label { FontSize = 14, TextColor = Microsoft.Maui.Graphics.Colors.Gray, LineBreakMode = LineBreakMode.CharacterWrap };
                        // The Phones[0] path shows only the first phone number of each device
                        // contact.
                        phoneNumberLabel.SetBinding(Label.TextProperty, "Phones[0].PhoneNumber");
                        
                        return new ViewCell
                        {
                            View = new StackLayout
                            {
                                Padding = new Thickness(10),
                                Spacing = 5,
                                Children = { displayNameLabel, phoneNumberLabel }
                            }
                        };
                    })
                };
                
                contactPicker.ItemSelected += async (sender, e) =>
                {
                    // ItemSelected can fire with a null item when the selection is cleared, so
                    // only a real DeviceContact goes on to import.
                    var selectedContact = e.SelectedItem as DeviceContact;
                    if (selectedContact != null)
                    {
                        // 关闭弹窗
                        await Navigation.PopModalAsync();
                        
                        // 获取选中联系人的电话号码
                        var phoneNumber = selectedContact.Phones.FirstOrDefault()?.PhoneNumber;
                        // Only the first phone number is imported. A contact without one is
                        // rejected after the picker has already closed, so the user must open the
                        // import again.
                        if (string.IsNullOrWhiteSpace(phoneNumber))
                        {
                            await DisplayAlert("提示", "选中的联系人没有电话号码", "确定");
                            return;
                        }

                        // 检查是否已存在
                        var existingContacts = await DatabaseHelper.Database.GetAllContactsAsync();
                        // Duplicates are found by exact string equality on the phone number, so
                        // the same number written with different spacing counts as new.
                        if (existingContacts.Any(c => c.PhoneNumber == phoneNumber))
                        {
                            await DisplayAlert("提示", "该联系人已存在", "确定");
                            return;
                        }

                        // A contact imported into an empty list becomes primary, and otherwise it
                        // does not. The name falls back to a fixed label when DisplayName is null.
                        // SortOrder continues from the stored count: for example, 3 existing rows
                        // give 4.
                        var newContact = new Contact
                        {
                            Name = selectedContact.DisplayName ?? "未知姓名",
                            PhoneNumber = phoneNumber,
                            IsPrimary = existingContacts.Count == 0,
                            SortOrder = existingContacts.Count + 1,
                        };

                        await DatabaseHelper.Database.AddContactAsync(newContact);
                        await DisplayAlert("成功", "联系人导入成功", "确定");
                        // The success alert comes before the reload here, so the new row appears
                        // once the alert is dismissed.
                        await LoadContacts();
                    }
                };
                
                // 将搜索框和列表垂直排列
                var stackLayout = new StackLayout
                {
                    Children = { searchBar, contactPicker }
                };
                
                var cancelItem = new ToolbarItem { Text = "取消" };
                // Cancel only closes the picker, and nothing is imported.
                cancelItem.Clicked += async (sender, e) => { await Navigation.PopModalAsync(); };

                // 显示弹窗，确保有返回功能
                var contactsPage = new ContentPage
                {
                    Title = "选择联系人",
                    Content = stackLayout,
                    ToolbarItems = { cancelItem }
                };
                
                // The push returns once the picker is shown. The import itself completes later in
                // the ItemSelected handler, outside this method's try block.
                await Navigation.PushModalAsync(new NavigationPage(contactsPage));

            }
            catch (Exception ex)
            {
                await DisplayAlert("错误", $"导入联系人失败：{ex.Message}", "确定");
            }
        }
    }
}
