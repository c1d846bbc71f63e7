/*
 * Flashes a firmware binary to a serial device and logs the outcome in the window. At start-up, or
 * on demand, it lists the COM ports and probes each one with a version request to preselect the
 * device. Browsing for a file enables the update button. The update handler disables the controls
 * and runs the whole exchange on a worker task: version request, update mode, 128-byte
 * acknowledged packets, finish command. Progress and log text return to the UI through Progress<T>
 * handlers, and the task's result string is appended to the log before the controls are
 * re-enabled.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ixlelia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Used only by the port probe, and replaced on each probed port; the update task opens its
        /// own local port instead.
        /// </summary>
        SerialPort serialPort;
        /// <summary>
        /// Created in the constructor, so Progress&lt;T&gt; captures the UI context and its
        /// callbacks can safely touch textBoxLog while the update runs on a worker thread.
        /// </summary>
        private IProgress<string> messageProgressHandler;

        public MainWindow()
        {
            InitializeComponent();
            messageProgressHandler = new Progress<string>(value =>
            {
                textBoxLog.Text += value;
            });
        }

        /// <summary>
        /// The list and refresh button stay disabled while ports are probed, and are re-enabled at
        /// the end whether or not any port answered.
        /// </summary>
        private async void updateSerialComboBox()
        {
            comboBox.Items.Clear();
            comboBox.IsEnabled = false;
            buttonFillSerialComboBox.IsEnabled = false;

            // Update available COM ports
            foreach (String portName in SerialPort.GetPortNames())
                comboBox.Items.Add(portName);

            // Check which port is a Mitara, if any
            int indexFound = await Task.Run(() =>
            {
                // Stays -1 when no port answers as expected; if several match, the last matching
                // index wins because the loop keeps going.
                int mitaraIndex = -1;

                for (int i = 0; i < comboBox.Items.Count; i++)
                {
                    try
                    {
                        serialPort = new SerialPort(comboBox.Items[i].ToString(), 9600, Parity.None, 8, StopBits.One);
                        // A 500 ms timeout makes a silent port throw on ReadLine; the catch closes
                        // it and moves on to the next one.
                        serialPort.ReadTimeout = 500;
                        serialPort.Open();
                        serialPort.Write("getver");
                        if (serialPort.ReadLine().StartsWith("Mitara Boot")) mitaraIndex = i;
                        serialPort.Close();
                    }
                    catch (Exception) { serialPort.Close(); }
                }

                return mitaraIndex;
            });

            // Select found Mitara, or first port if there is any
            if (comboBox.Items.Count > 0)
            {
                // Falls back to the first listed port when probing found no match.
                int index = 0;

                if (indexFound != -1)
                {
                    index = indexFound;
                    textBoxLog.Text += "Found Mitara WildFire on " + comboBox.Items[indexFound] + "." + Environment.NewLine;
                }

                comboBox.IsEnabled = true;
                comboBox.SelectedIndex = index;
            }

            // Re-enabled here too when no ports exist, so the user can refresh again.
            comboBox.IsEnabled = true;
            buttonFillSerialComboBox.IsEnabled = true;
        }

        private async void StartFlash_Click(object sender, RoutedEventArgs e)
        {
            if (comboBox.SelectedItem == null)
            {
                textBoxLog.Text += "No serial port selected." + Environment.NewLine;
                return;
            }

            // The controls stay disabled until the task returns, so the port and file path can't
            // change mid-update.
            buttonUpdate.IsEnabled = false;
            buttonBrowse.IsEnabled = false;
            buttonFillSerialComboBox.IsEnabled = false;
            comboBox.IsEnabled = false;
            
            // Progress handler for progress bar
            IProgress<int> progressHandler = new Progress<int>(value =>
            {
                progressBar.Value = value;
            });

            // Make copies of parameters, so that main thread can access them during update
            string tempPort = comboBox.SelectedItem.ToString();
            // Both values are read here on the UI thread, and the worker uses these copies.
            string tempFilePath = textBoxFilePath.Text;

            string result = await Task.Run(() =>
            {
                // Starts as null so the catch closes a port only if one was actually created.
                SerialPort serialPort = null;

                try
                {
                    // Read firmware from file
                    byte[] firmware = File.ReadAllBytes(tempFilePath);
                    byte[] buffer =  new byte[256];

                    // Open and initialize serial port
                    serialPort = new SerialPort(tempPort, 115200, Parity.None, 8, StopBits.One);
                    // Any read that gets no byte within 3 s throws, and its message becomes the
                    // logged result.
                    serialPort.ReadTimeout = 3000;
                    serialPort.Open();

                    bool readingVersion = true;

                    // Send command to give firmware version
                    serialPort.Write("getver");
                    // Counts newline bytes: the version reply is taken to end after its third
                    // line, and anything left over is then discarded so it isn't mistaken for the
                    // 'O' acknowledgement that follows.
                    int n = 0;
                    while (readingVersion)
                    {
                        if (serialPort.ReadByte() == '\n') n++;
                        if (n == 3)
                        {
                            readingVersion = false;
                            serialPort.DiscardInBuffer();
                        }
                    }

                    // Send command to enter update mode
                    serialPort.Write("#UPDATE");
                    // Reported through the handler because this code runs off the UI thread.
                    messageProgressHandler.Report("Erasing..." + Environment.NewLine);
                    // Device sends 'O' and erases firmware memory
                    if (serialPort.ReadByte() == 'O')
                        serialPort.DiscardInBuffer();
                    else
                        throw new Exception("Something went wrong while erasing, please power cycle the receiver module and try again." + Environment.NewLine);

                    // Write the header for the update packet
                    buffer[0] = (byte)'#';
                    // Packet layout: bytes 0-2 hold the '#','U','P' header, byte 3 the total
                    // length and bytes 4 onward the payload.
                    buffer[1] = (byte)'U';
                    buffer[2] = (byte)'P';

                    int bytesToWrite = 0;
                    
                    messageProgressHandler.Report("Updating..." + Environment.NewLine);

                    int progressCounter = 0;
                    // Rounds up to the number of packets; e.g. a 300-byte file gives 300/128 = 2,
                    // plus 1 for the 44-byte remainder, so 3.
                    int progressLimit = firmware.Length / 128;
                    if (firmware.Length % 128 != 0) progressLimit++;

                    // Loop over the 128 byte blocks of the firmware
                    for (int i = 0; i < firmware.Length; i += 128)
                    {
                        // For a 300-byte file, i=0 and i=128 give 128 bytes each, and i=256 gives
                        // 44.
                        bytesToWrite = firmware.Length - i;

                        // Handle end of firmware
                        if (bytesToWrite > 128)
                            bytesToWrite = 128;
                        else
                            // Zero the end of the packet which will contain fewer than 128 bytes
                            for (int j = 4; j < buffer.Length; j++) buffer[j] = 0;

                        // Copy block to packet buffer
                        for (int j = 0; j < bytesToWrite; j++)
                            buffer[j + 4] = firmware[i + j];

                        // Send length at last part of header
                        // NOTE: the last packet can have less than 128 bytes
                        // and this is handled by the device
                        buffer[3] = (byte)(bytesToWrite + 4);

                        // Send the 128 byte block and check for error
                        serialPort.Write(buffer, 0, bytesToWrite + 4);
                        // Each packet must be acknowledged with 'O' before the next one is sent;
                        // any further reply bytes are drained by ReadExisting.
                        if (serialPort.ReadByte() != 'O')
                            throw new Exception("Something went wrong (device responded with error). Please try updating again." + Environment.NewLine);
                        // Ignore the response
                        serialPort.ReadExisting();

                        progressCounter++;

                        // Decimal division avoids integer truncation to 0; e.g. after packet 1 of
                        // 3 the bar shows 33, and after packet 3 of 3 it shows 100.
                        decimal percentage = (decimal)progressCounter / progressLimit;
                        progressHandler.Report(Decimal.ToInt32(percentage * 100));
                    }

                    // Finish update
                    serialPort.Write("#UPDFINISH");
                    // Device responds with 'O'
                    if (serialPort.ReadByte() == 'O')
                        serialPort.DiscardInBuffer();
                    else
                        throw new Exception("Something went wrong while updating, please try again." + Environment.NewLine);

                    serialPort.Close();
                }
                catch(Exception exception)
                {
                    if (serialPort != null) serialPort.Close();
                    // File errors, read timeouts and device errors all end here, and their message
                    // is returned as the log text.
                    return exception.Message;
                }

                serialPort.Close();
                return "Update done" + Environment.NewLine;
            });

            // Back on the UI thread after the await, so the log and buttons can be updated
            // directly.
            textBoxLog.Text += result;

            buttonUpdate.IsEnabled = true;
            buttonBrowse.IsEnabled = true;
            buttonFillSerialComboBox.IsEnabled = true;
            comboBox.IsEnabled = true;
        }

        private void ButtonBrowse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Offers .bin files first, starting in the process's current directory.
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "Binary files (*.bin)|*.bin|All files (*.*)|*.*";
                openFileDialog.InitialDirectory = Directory.GetCurrentDirectory();
                textBoxFilePath.TextWrapping = TextWrapping.NoWrap;
                if (openFileDialog.ShowDialog() == true)
                {
                    textBoxFilePath.Text = openFileDialog.FileName;
                    // Update becomes possible only once a file has been chosen.
                    buttonUpdate.IsEnabled = true;
                }
            }
            catch (Exception exception) { MessageBox.Show(exception.Message); }
        }

        private void ButtonFillSerialComboBox_Click(object sender, RoutedEventArgs e)
        {
            updateSerialComboBox();
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            // Starts with an empty log, probes the ports, and keeps Update disabled until Browse
            // supplies a file.
            textBoxLog.Text = "";

            updateSerialComboBox();
            buttonUpdate.IsEnabled = false;
        }

        /// <summary>
        /// Double-clicking the log clears it.
        /// </summary>
        private void TextBoxLog_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ((TextBox)sender).Text = "";
        }
    }
}
