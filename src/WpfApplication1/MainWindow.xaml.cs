/*
 * Runs a TCP listener on a port typed into the window, serves one client at a time on a background
 * task, logs each received chunk as hex and ASCII, then passes it to Analysis. Analysis reads a
 * two-character header at byte offset 4 to choose a parser and logs one result line. The loop and
 * the UI share _IsRun, _TcpClient and _NetStream. Print sends all log text to the UI thread.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TZONE.AVL05_3g;
using TZONE.AVL05_3g.Protocols;

namespace WpfApplication1
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private TcpListener _TcpListener;
        private TcpClient _TcpClient;
        protected NetworkStream _NetStream = null;

        /// <summary>
        /// Set once the listener has started. It blocks a second start and keeps the receive loop
        /// running.
        /// </summary>
        private bool _IsRun = false;

        private void btnListener_Click(object sender, RoutedEventArgs e)
        {
            if (_IsRun)
                return;

            int port;
            try
            {
                // Bad port text or a failed Start is logged here, and _IsRun stays false, so the
                // button can be pressed again.
                port = Convert.ToInt32(txtPort.Text.Trim());

                _TcpListener = new TcpListener(new IPEndPoint(IPAddress.Any, port));

                _TcpListener.Start();
            }
            catch (Exception ex)
            {
                Print(ex.Message);
                return;
            }
            _IsRun = true;
            Print("Listener (" + port + ") was started");
            Task _task = new Task(() =>
            {
                while (_IsRun)
                {
                    if (_TcpClient == null)
                    {
                        // Blocks the task until a client connects.
                        _TcpClient = _TcpListener.AcceptTcpClient();
                        Print("A new connected! remote:" + _TcpClient.Client.RemoteEndPoint.ToString());
                        _NetStream = _TcpClient.GetStream();
                    }
                    if (_TcpClient.Connected && _NetStream.DataAvailable)
                    {
                        // The buffer is sized to the bytes available now, so each chunk is logged
                        // and analysed as one unit.
                        byte[] nbytes = new byte[_TcpClient.Available];
                        _NetStream.Read(nbytes, 0, nbytes.Length);
                        string hex = BitConverter.ToString(nbytes, 0, nbytes.Length).Replace("-", "");
                        // Trailing NULs are trimmed for the log only; Analysis gets the raw bytes.
                        string ascii = System.Text.Encoding.ASCII.GetString(nbytes, 0, nbytes.Length).Trim('\0');
                        Print("HEX:" + hex + " ASCII:" + ascii);
                        Analysis(nbytes);
                    }
                    else if (_TcpListener.Pending() || (_TcpClient.Client.Poll(0, SelectMode.SelectRead) && _TcpClient.Available == 0))
                    {
                        // Reached when a newer connection is pending, or when Poll reports
                        // readable with zero bytes, which means the peer closed. Clearing the
                        // field makes the next pass accept again.
                        _TcpClient.Close();
                        _TcpClient = null;
                    }

                }

            });

            _task.Start();
        }

        private void Print(string msg)
        {

            msg = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ffff") + "： " + msg + "\r";

            // Invoke runs the append on the UI thread and blocks the background caller until it
            // finishes.
            rtbLog.Dispatcher.Invoke(new System.Action(delegate
            {

                rtbLog.AppendText(msg);

                rtbLog.ScrollToEnd();

            }));
        }

        public void Analysis(byte[] data)
        {
            // Logged unchanged if the header is unknown, a parser returns null, or anything
            // throws.
            string str_msg = "Analysis error";
            try
            {
                
                // Data shorter than six bytes throws here, and the outcome is "Analysis error".
                string str_header = Encoding.ASCII.GetString(data, 4, 2); //取出報頭
                if (str_header == "$$")
                {
                    //定位數據
                    var obj = new Generic().Analysis(data);
                    if (obj != null)
                    {
                        str_msg = "IMEI：" + obj.IMEI + " => Analysis Success";

                        if (obj.TagList != null && obj.TagList.Count() > 0)
                        {
                            str_msg += "\r\nTagList:\r\n";
                            for (int i = 0; i < obj.TagList.Count; i++)
                            {
                                // Tags are numbered from 1, for example "1、SN:…".
                                str_msg += (i + 1) + "、SN:" + obj.TagList[i].SN + "\r\n";
                            }
                        }
                    }

                }
                else if (str_header == "$P")
                {
                    //報警圖片
                    var obj = new TZONE.AVL05_3g.Protocols.Image().Analysis(data);
                    if (obj != null)
                    {
                        var _dpHandle = new ImagesHandle();
                        _dpHandle.Handle(obj);
                        // Shows packet progress, for example "3/10".
                        str_msg = "IMEI：" + obj.IMEI + "  " + obj.PacketSequenceNumber + "/" + obj.TotalPackage + " => Analysis Success";
                    }
                }

            }
            catch (Exception)
            {
            }

            Print(str_msg);
        }
    }
}
