using System;
using System.Collections.Generic;
using System.Windows;

namespace fw_update_ui
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // Held here for as long as the native library may call them (see SubscribeToDiskCountChangedEvent).
        FirmwareUpdater.DiskCountChanged_T diskCountChanged;
        FirmwareUpdater.StatusChanged_T updateStatus;
        FirmwareUpdater.UpdateFinished_T updateFinished;

        // The disks in the order DiskList shows them.
        List<CFX_Disk> disks = new List<CFX_Disk>();

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The callbacks come on the native library's threads, so each is handed to the UI thread.
        /// BeginInvoke does not wait for it, so stopping the monitor from the UI thread cannot deadlock.
        /// </summary>
        public void SetupSubscriptions()
        {
            diskCountChanged = count => Dispatcher.BeginInvoke(new Action(ReloadDisks));
            updateStatus = message => Dispatcher.BeginInvoke(new Action(() => StatusText.Text = message));
            updateFinished = success => Dispatcher.BeginInvoke(new Action(() => UpdateFinished(success)));

            FirmwareUpdater.Instance.SubscribeToDiskCountChangedEvent(diskCountChanged);
            FirmwareUpdater.Instance.SubscribeToUpdateStatusEvent(updateStatus);
            FirmwareUpdater.Instance.SubscribeToUpdateFinishedEvent(updateFinished);
        }

        private void ReloadDisks()
        {
            disks = FirmwareUpdater.Instance.GetDisks();
            DiskList.Items.Clear();
            foreach (CFX_Disk disk in disks)
            {
                string status;
                try
                {
                    status = FirmwareUpdater.getUpdateStatusDescription(disk.imageAvailability);
                }
                catch (Exception)
                {
                    // The name, or the number for a value the enum lacks.
                    status = disk.imageAvailability.ToString();
                }
                DiskList.Items.Add(String.Format("{0} ({1}), {2}, {3}; firmware {4}, latest {5}; {6}",
                    disk.modelName, disk.serialNumber, Utils.SIFormattedSize(disk.capacityBytes), disk.formFactor,
                    disk.firmwareVersion, disk.firmwareVersionLatest, status));
            }
        }

        private void UpdateFinished(bool success)
        {
            StatusText.Text = "";
            MessageBox.Show(success ? "The firmware update succeeded." : "The firmware update failed!");
            ReloadDisks();
        }

        private void ButtonClick_Update(object sender, RoutedEventArgs e)
        {
            if (DiskList.SelectedIndex < 0)
            {
                return;
            }
            CFX_Disk disk = disks[DiskList.SelectedIndex];

            CustomDialog dialog = new CustomDialog();
            dialog.Owner = this;
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            // The card's own index, not its place in the list (see GetDisks).
            if (!FirmwareUpdater.Instance.DoUpdate(disk.index))
            {
                MessageBox.Show("Failed to start the firmware update of " + disk.serialNumber + "!");
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Nothing was subscribed when startup stopped at a failed Init.
            if (diskCountChanged != null)
            {
                FirmwareUpdater.Instance.UnsubscribeFromDiskCountChangedEvent();
            }
        }
    }
}
