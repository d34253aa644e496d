/*
 * Runs a TCP listener on a user-chosen port and handles one device connection at a time. A
 * background task logs each received chunk as hex and passes it to a protocol parser that reports
 * the IMEI and any tag readings. The UI thread and that task share _IsRun, _TcpClient and
 * _NetStream. Every log line goes through Print, which hands the append to the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using TZONE.AVL11.Protocols;

namespace WpfApplication1
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Set once listening starts. It blocks a second listener and keeps the background loop
        /// running, and nothing here clears it.
        /// </summary>
        bool _IsRun = false;
        TcpListener _TcpListener;
        /// <summary>
        /// Null means the loop will block in AcceptTcpClient until the next device connects.
        /// </summary>
        TcpClient _TcpClient;
        protected NetworkStream _NetStream;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void btnListener_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_IsRun)
                return;

            // Empty, non-numeric or busy port: log why and start nothing.
            int port;
            try
            {
                port = Convert.ToInt32(txtPort.Text.Trim());
                _TcpListener = new TcpListener(new IPEndPoint(IPAddress.Any, port));
                _TcpListener.Start();
            }
            catch (Exception ex)
            {
                Print($"Listener error: {ex.Message}");
                return;
            }

            _IsRun = true;
            Print($"Listener ({port}) was started");
            // Runs off the UI thread so that blocking accepts don't freeze the window. While a
            // client is connected the loop polls without any delay.
            new Task(() =>
            {
                while (_IsRun)
                {
                    if (_TcpClient == null)
                    {
                        // Blocks until a device connects; _TcpClient is reset to null when it disconnects.
                        _TcpClient = _TcpListener.AcceptTcpClient();
                        Print("A new connected! remote:" + _TcpClient.Client.RemoteEndPoint.ToString());
                        _NetStream = _TcpClient.GetStream();
                    }

                    // Readable with no bytes waiting: the device has closed the connection.
                    if (_TcpClient.Client.Poll(0, SelectMode.SelectRead) && _TcpClient.Available == 0)
                    {
                        _TcpClient.Close();
                        _TcpClient = null;
                        continue;
                    }

                    if (_TcpClient.Connected && _NetStream.DataAvailable)
                    {
                        // Sized from Available, so one read takes whatever has arrived so far, and
                        // a message split across TCP segments is parsed in pieces. For example, 30
                        // waiting bytes give a 30-byte array and a 60-character hex string.
                        byte[] pBuffer = new byte[_TcpClient.Available];
                        _NetStream.Read(pBuffer, 0, pBuffer.Length);
                        // For example, bytes 0x0A 0xFF become "0A-FF" and then "0AFF".
                        string hex = BitConverter.ToString(pBuffer, 0, pBuffer.Length).Replace("-", "");
                        string ascii = "";
                        Print($"HEX:{hex} ASCII:{ascii}");

                        Analysis(pBuffer);
                    }
                }
            }).Start();
        }

        void Print(string msg)
        {
            // The trailing "\r" starts each message on a new line in the RichTextBox.
            msg = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ffff")}： {msg}\r";
            // Invoke is synchronous, so the calling thread waits until the text is appended.
            rtbLog.Dispatcher.Invoke(new Action(() =>
            {
                rtbLog.AppendText(msg);
                rtbLog.ScrollToEnd();
            }));
        }

        /// <summary>
        /// 解析
        /// </summary>
        public void Analysis(byte[] data)
        {
            // This text is logged unchanged when the parser returns null or anything inside the
            // try throws.
            string _Text = "Analysis error";
            try
            {
                var device06 = new Generic().Analysis(data);
                if (device06 != null)
                {
                    _Text = $"IMEI：{device06.IMEI} => Analysis Success";
                    if (!string.IsNullOrEmpty(device06.TagIDList))
                    {
                        // Each parsed tag adds its own line with SN, temperature and humidity.
                        List<TAG> taglist = new TAG().ConvertTag06(device06.TagIDList);
                        if (taglist != null && taglist.Count() > 0)
                        {
                            foreach (var tag in taglist)
                                _Text += $"\r SN:{tag.SN}Temperature:{tag.Temperature} Humidity:{tag.Humidity}";
                        }
                    }
                }
            }
            catch (Exception)
            { _Text = "Analysis error"; }

            Print(_Text);
        }
    }
}
