/*
 * Drives a WinForms ListView as a step-by-step progress report and mirrors changes to a CLogger.
 * Each row is keyed by its first-column text, followed by comment, start-time and progress
 * columns. Steps are added, updated, failed or removed by that key. Every public method that
 * touches a control first checks InvokeRequired. If it is called off the UI thread, it re-invokes
 * itself synchronously through a matching private delegate. After each change, the status label is
 * recomputed as Busy or Idle from the progress texts.
 */
using System;
using System.Windows.Forms;


namespace IxmeZo.Utility.StorageUtility.StorageInitializer
{
    public class MsgEventArgs : EventArgs
    {
        public readonly string Message;
        public readonly int Value;

        public MsgEventArgs(string msg, int val)
        {
            Message = msg;
            Value = val;
        }
    }

    public class CProgressBox
    {
        private ListView reportList;
        private Label statusLabel;
        private CheckBox continuous;
        private CLogger _logger;        

        /// <summary>
        /// The continuous check box is optional; without it RunContinuously always reports false.
        /// </summary>
        public CProgressBox(CLogger logger, ListView reportList, Label statusLabel, CheckBox continuous = null)
        {
            this.reportList = reportList;
            this.statusLabel = statusLabel;
            this.continuous = continuous;
            _logger = logger;
        }

        public bool RunContinuously()
        {
            if (continuous == null)
            {
                return false;
            }

            // Invoke blocks until the UI thread runs the delegate, and its object result is
            // converted back to bool.
            if (continuous.InvokeRequired)
            {
                RunContinuouslyCallback delegateObj = new RunContinuouslyCallback(RunContinuously);
                return Convert.ToBoolean(continuous.Invoke(delegateObj));
            }
            return continuous.Checked;
        }

        public void AddItem(string command, string comment, string startTime, string progress)
        {
            // After a marshalled call the method returns at once, because the UI-thread invocation
            // already did the work, refreshed the status and logged.
            if (reportList.InvokeRequired)
            {
                AddItemCallback delegateObj = new AddItemCallback(AddItem);
                reportList.Invoke(delegateObj, command, comment, startTime, progress);
                return;
            }

            // Column order here (command, comment, start time, progress) is what the index checks
            // elsewhere rely on: index 1 is the comment and index 3 is the progress.
            System.Windows.Forms.ListViewItem l = new System.Windows.Forms.ListViewItem(command);
            l.SubItems.Add(comment);
            l.SubItems.Add(startTime);
            l.SubItems.Add(progress);
            l.Tag = startTime;
            reportList.Items.Add(l);
            SetStatus();
            _logger.LogInfoMsg(command + " - " + comment);
        }

        private void SetStatus()
        {
            // isBusy scans every row, so each refresh costs a pass over the whole list.
            if (isBusy())
            {
                SetStatus("Busy");
            }
            else
            {
                SetStatus("Idle");
            }
        }

        private void SetStatus(string message)
        {
            if (statusLabel.InvokeRequired)
            {
                SetStatusCallback delegateObj = new SetStatusCallback(SetStatus);
                statusLabel.Invoke(delegateObj, message);
                return;
            }
            statusLabel.Text = message;
        }

        public void Clear()
        {
            if (reportList.InvokeRequired)
            {
                ClearCallback delegateObj = new ClearCallback(Clear);
                reportList.Invoke(delegateObj);
                return;
            }
            reportList.Items.Clear();
            SetStatus();
            return;
        }

        /// <summary>
        /// Removes every row whose first column equals command, not just the first, and returns
        /// true if at least one was removed.
        /// </summary>
        public bool removeItem(string command)
        {
            bool removed = false;
            if (reportList.InvokeRequired)
            {
                RemoveItemCallback delegateObj = new RemoveItemCallback(removeItem);
                return Convert.ToBoolean(reportList.Invoke(delegateObj, command));
            }
            else
            {
                System.Windows.Forms.ListViewItem l;
                System.Collections.IEnumerator myEnumerator = reportList.Items.GetEnumerator();
                while (myEnumerator.MoveNext())
                {
                    l = (System.Windows.Forms.ListViewItem)myEnumerator.Current;
                    if (command == l.Text)
                    {
                        reportList.Items.Remove(l);
                        removed = true;
                    }
                }
            }
            // On a marshalled call this line is skipped, since the early return happens above; the
            // UI-thread run refreshes the status itself.
            SetStatus();
            return removed;
        }

        /// <summary>
        /// Only the first matching row is rewritten. Its Tag keeps the start time set by AddItem
        /// even if startTime differs here.
        /// </summary>
        public void UpdateItem(string command, string comment, string startTime, string progress)
        {
            if (reportList.InvokeRequired)
            {
                UpdateItemCallback delegateObj = new UpdateItemCallback(UpdateItem);
                reportList.Invoke(delegateObj, command, comment, startTime, progress);
                return;
            }
            else
            {
                System.Windows.Forms.ListViewItem l;
                System.Collections.IEnumerator myEnumerator = reportList.Items.GetEnumerator();
                while (myEnumerator.MoveNext())
                {
                    l = (System.Windows.Forms.ListViewItem)myEnumerator.Current;
                    if (command == l.Text)
                    {
                        // The row's columns are rebuilt in AddItem's order, so indexes 1 and 3
                        // stay valid for later updates.
                        l.SubItems.Clear();
                        l.Text = command;
                        l.SubItems.Add(comment);
                        l.SubItems.Add(startTime);
                        l.SubItems.Add(progress);
                        break;
                    }
                }
            }
            SetStatus();
        }
        public void UpdateComment(string command, string comment)
        {
            if (reportList.InvokeRequired)
            {
                UpdateCommentCallback delegateObj = new UpdateCommentCallback(UpdateComment);
                reportList.Invoke(delegateObj, command, comment);
                return;
            }
            else
            {
                System.Windows.Forms.ListViewItem l;
                System.Collections.IEnumerator myEnumerator = reportList.Items.GetEnumerator();
                while (myEnumerator.MoveNext())
                {
                    l = (System.Windows.Forms.ListViewItem)myEnumerator.Current;
                    if (command == l.Text)
                    {
                        // A row added with fewer columns is skipped silently rather than throwing
                        // on the index.
                        if (l.SubItems.Count > 1)
                        {
                            l.SubItems[1].Text = comment;
                        }
                        break;
                    }
                }
            }
            SetStatus();

            // "Done" is logged only at debug level; every other comment goes to info, so
            // completions are not logged at info level here.
            if ("Done".Equals(comment))
            {
                _logger.LogDebugMsg(command + " - " + comment);
            }
            else
            {
                _logger.LogInfoMsg(command + " - " + comment);
            }
        }
        public void UpdatePercentage(string command, int percentage)
        {
            // The integer overload simply appends a percent sign, so 40 becomes "40%", which
            // isBusy then counts as in progress.
            UpdatePercentage(command, percentage.ToString() + "%");
        }
        public void UpdatePercentage(string command, string percentage)
        {
            if (reportList.InvokeRequired)
            {
                UpdatePercentageCallback delegateObj = new UpdatePercentageCallback(UpdatePercentage);
                reportList.Invoke(delegateObj, command, percentage);
                return;
            }
            else
            {
                System.Windows.Forms.ListViewItem l;
                System.Collections.IEnumerator myEnumerator = reportList.Items.GetEnumerator();
                while (myEnumerator.MoveNext())
                {
                    l = (System.Windows.Forms.ListViewItem)myEnumerator.Current;
                    if (command == l.Text)
                    {
                        if (l.SubItems.Count > 3)
                        {
                            // A leading "+" means an increment. With an existing "30%" and "+25%",
                            // the trims give 30 and 25, and the column becomes "55%". With "90%"
                            // and "+20", Math.Min caps it at "100%". If either side fails to
                            // parse, the raw "+..." text is written as is. N0 formatting rounds to
                            // a whole number.
                            if (percentage.StartsWith("+"))
                            {
                                char[] percentChars = { '%', '+' };
                                string old_percent = l.SubItems[3].Text.TrimEnd(percentChars);
                                string inc_percent = percentage.Trim(percentChars);
                                double old_d = 0, inc_d = 0;
                                if (double.TryParse(old_percent, out old_d) && double.TryParse(inc_percent, out inc_d))
                                {
                                    percentage = String.Format("{0:N0}%", Math.Min(100, old_d + inc_d));
                                }
                            }
                            l.SubItems[3].Text = percentage;
                        }
                        break;
                    }
                }
            }
            SetStatus();
        }
        /// <summary>
        /// Marks the first matching row with the error and blanks its progress. Every row after it
        /// becomes "Aborted" with blank progress, while earlier rows are left unchanged. For rows
        /// A, B and C with an error in B, B shows the message and C shows "Aborted". Blank progress
        /// no longer ends in "%", so those rows stop counting as busy.
        /// </summary>
        public void ErrorInStep(string command, string errorMessage)
        {
            if (reportList.InvokeRequired)
            {
                ErrorInStepCallback delegateObj = new ErrorInStepCallback(ErrorInStep);
                reportList.Invoke(delegateObj, command, errorMessage);
                return;
            }
            else
            {
                bool found_entry = false;
                System.Windows.Forms.ListViewItem l;
                System.Collections.IEnumerator myEnumerator = reportList.Items.GetEnumerator();
                while (myEnumerator.MoveNext())
                {
                    l = (System.Windows.Forms.ListViewItem)myEnumerator.Current;
                    if (command == l.Text)
                    {
                        found_entry = true;
                        if (l.SubItems.Count > 1)
                        {
                            l.SubItems[1].Text = errorMessage;
                        }
                        if (l.SubItems.Count > 3)
                        {
                            l.SubItems[3].Text = "";
                        }
                    }
                    else if (found_entry)
                    {
                        if (l.SubItems.Count > 1)
                        {
                            l.SubItems[1].Text = "Aborted";
                        }
                        if (l.SubItems.Count > 3)
                        {
                            l.SubItems[3].Text = "";
                        }
                    }
                }
            }
            SetStatus();
            _logger.LogErrorMsg("Error in step " + command + " - " + errorMessage);
        }
        /// <summary>
        /// A row counts as busy if any of its columns, not only progress, ends in "%" and is not
        /// exactly "100%". For example, "55%" is busy, while "100%" or an empty string is not.
        /// </summary>
        public bool isBusy()
        {
            if (reportList.InvokeRequired)
            {
                IsBusyCallBack delegateObj = new IsBusyCallBack(isBusy);
                return Convert.ToBoolean(reportList.Invoke(delegateObj));
            }
            else
            {
                System.Windows.Forms.ListViewItem l;
                System.Windows.Forms.ListViewItem.ListViewSubItem s;
                bool busy = false;
                System.Collections.IEnumerator lEnumerator = reportList.Items.GetEnumerator();
                while (lEnumerator.MoveNext())
                {
                    l = (System.Windows.Forms.ListViewItem)lEnumerator.Current;
                    System.Collections.IEnumerator sEnumerator = l.SubItems.GetEnumerator();
                    while (sEnumerator.MoveNext())
                    {
                        s = (System.Windows.Forms.ListViewItem.ListViewSubItem)sEnumerator.Current;
                        if (s.Text.EndsWith("%") && s.Text != "100%")
                        {
                            busy = true;
                            // This break exits only the column loop; the row loop continues, but
                            // busy can no longer go back to false.
                            break;
                        }
                    }
                }
                return busy;
            }
        }
        /// <summary>
        /// Each delegate matches its method's signature so the method can pass itself to
        /// Control.Invoke.
        /// </summary>
        private delegate void AddItemCallback(string command, string comment, string startTime, string progress);
        private delegate void ClearCallback();
        private delegate void ErrorInStepCallback(string command, string errorMessage);
        private delegate bool RemoveItemCallback(string command);
        private delegate bool RunContinuouslyCallback();
        private delegate void SetStatusCallback(string message);
        private delegate void UpdateCommentCallback(string command, string comment);
        private delegate void UpdateItemCallback(string command, string comment, string startTime, string progress);
        private delegate void UpdatePercentageCallback(string command, string percentage);
        private delegate bool IsBusyCallBack();
    }
}
