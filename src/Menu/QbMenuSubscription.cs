/*
 * Registers and unregisters a menu extension on the QuickBooks File menu through QBFC subscription
 * requests. Add builds one submenu with an item for each named job, followed by three fixed items,
 * and sends it under the fixed subscriber ID. Remove deletes the UI-extension subscription for
 * that same ID. Each call opens its own session and closes it in finally. The event tags set here
 * are what the listener named by ListenerProgId is given when an item is chosen, so job tags must
 * match WorkflowJobList.FindByEventTag and the fixed tags must match these constants.
 */
using QBFC16Lib;

namespace Simple.Workflow.Menu
{
    /// <summary>The outcome of a QuickBooks menu subscription request.</summary>
    public sealed class MenuSubscriptionResult
    {
        /// <summary>
        /// True only when the first response's status code is zero.
        /// </summary>
        public bool Succeeded { get; set; }

        public int StatusCode { get; set; }

        /// <summary>
        /// Counts the job items only; the three fixed items are not included.
        /// </summary>
        public int MenuItemCount { get; set; }

        public string StatusMessage { get; set; } = string.Empty;
    }

    /// <summary>
    /// Adds and removes the QuickBooks File menu extension that lists the jobs,
    /// followed by the fixed Edit Procedures, Manual and license items.
    /// </summary>
    public static class QbMenuSubscription
    {
        /// <summary>
        /// Add and Remove both use this ID, so Remove deletes whatever Add registered under it.
        /// </summary>
        public const string AppGuid = "{0F2511E4-591F-439b-9E4F-718DDD2E491D}";
        public const string AppName = "SimpleQB";
        public const string ListenerProgId = "SimpleQB.cmQBMenuListener";
        public const string EditProceduresTag = "editprocs51029";
        public const string ManualTag = "manual093844";
        public const string ActivateLicenseTag = "activatetransfer83984";

        public static MenuSubscriptionResult Add(WorkflowJobList procedures = null)
        {
            // With no list given, the list at WorkflowJobList.ResolvedPath is used.
            procedures = procedures ?? WorkflowJobList.Load();

            var sessionManager = new QBSessionManager();
            try
            {
                sessionManager.OpenConnection(string.Empty, AppName);
                // The subscription message set is built at version 4.0.
                ISubscriptionMsgSetRequest request = sessionManager.CreateSubscriptionMsgSetRequest(4, 0);

                IUIExtensionSubscriptionAdd subscription = request.AppendUIExtensionSubscriptionAddRq();
                subscription.SubscriberID.SetValue(AppGuid);
                subscription.COMCallbackInfo.AppName.SetValue(AppName);
                subscription.COMCallbackInfo.ORProgCLSID.ProgID.SetValue(ListenerProgId);
                subscription.MenuExtensionSubscription.AddToMenu.SetValue(ENAddToMenu.atmFile);

                IMenuItemList items = subscription.MenuExtensionSubscription.ORMenuSubmenu.Submenu.MenuItemList;
                int count = 0;
                foreach (WorkflowJobEntry entry in procedures.Procedures)
                {
                    // Entries with blank names get no menu item and are not counted.
                    if (string.IsNullOrWhiteSpace(entry.Name)) continue;

                    string tag = WorkflowJobList.MenuTag(entry.Name);
                    IMenuItem item = items.Append();
                    // The caption and the tag are both the name cut to 50 characters, so two names
                    // that share their first 50 characters give the same tag, and FindByEventTag
                    // returns the first of them.
                    item.MenuText.SetValue(tag);
                    item.EventTag.SetValue(tag);
                    count++;
                }

                // The fixed items are appended after the jobs, so they come last in the submenu.
                AppendFixedItem(items, "Edit Procedures", EditProceduresTag);
                AppendFixedItem(items, "Manual", ManualTag);
                AppendFixedItem(items, "Activate/Transfer License", ActivateLicenseTag);

                // Only the first response is read, which matches the single request appended
                // above.
                IResponse response = sessionManager.DoSubscriptionRequests(request).ResponseList.GetAt(0);
                return new MenuSubscriptionResult
                {
                    Succeeded = response.StatusCode == 0,
                    StatusCode = response.StatusCode,
                    StatusMessage = response.StatusMessage,
                    MenuItemCount = count
                };
            }
            finally
            {
                // Close errors are swallowed so they cannot replace the result or an exception
                // from the try block.
                try { sessionManager.CloseConnection(); }
                catch { }
            }
        }

        public static MenuSubscriptionResult Remove()
        {
            var sessionManager = new QBSessionManager();
            try
            {
                sessionManager.OpenConnection(string.Empty, AppName);
                ISubscriptionMsgSetRequest request = sessionManager.CreateSubscriptionMsgSetRequest(4, 0);

                ISubscriptionDel deletion = request.AppendSubscriptionDelRq();
                deletion.SubscriberID.SetValue(AppGuid);
                deletion.SubscriptionType.SetValue(ENSubscriptionType.stUIExtension);

                IResponse response = sessionManager.DoSubscriptionRequests(request).ResponseList.GetAt(0);
                return new MenuSubscriptionResult
                {
                    Succeeded = response.StatusCode == 0,
                    StatusCode = response.StatusCode,
                    StatusMessage = response.StatusMessage
                };
            }
            finally
            {
                try { sessionManager.CloseConnection(); }
                catch { }
            }
        }

        /// <summary>
        /// Used for the fixed items, whose caption differs from their event tag.
        /// </summary>
        private static void AppendFixedItem(IMenuItemList items, string caption, string tag)
        {
            IMenuItem item = items.Append();
            item.MenuText.SetValue(caption);
            item.EventTag.SetValue(tag);
        }
    }
}
