/*
 * Sends text commands to a relay board over a serial port. The port name and an enabled flag are
 * read from AppSettings on every call. TurnOn and TurnOff format a relay number into a command,
 * and the table variants first look up that number in tables_data. Each send opens the port,
 * writes one CR LF terminated line and closes it, so no state is kept between calls. Send reports
 * exceptions in a message box instead of throwing. The table lookups run outside that catch, so
 * database errors reach the caller.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Obledex.Storage;
using MD.PersianDateTime;

namespace billiard
{
    public static class RelayManager
    {
        private const int BaudRate = 9600;

        public static void Send(string command)
        {
            try
            {

                // A disabled relay or blank port name makes every command a silent no-op, before
                // any port is opened.
                if (!AppSettings.GetBool("relay_enabled", false))
                    return;

                string port = AppSettings.GetString("relay_port", "");

                if (string.IsNullOrWhiteSpace(port))
                    return;


                // The line is 9600 baud, 8 data bits, no parity, 1 stop bit and no handshake; the
                // one-second write timeout makes a stuck port throw, and that is caught below.
                using (SerialPort sp = new SerialPort())
                {
                    sp.PortName = port;
                    sp.BaudRate = BaudRate;
                    sp.DataBits = 8;
                    sp.Parity = Parity.None;
                    sp.StopBits = StopBits.One;
                    sp.Handshake = Handshake.None;

                    sp.ReadTimeout = 1000;
                    sp.WriteTimeout = 1000;

                    // WriteLine appends NewLine, so the device receives the command followed by
                    // "\r\n".
                    sp.NewLine = "\r\n";

                    sp.Open();
                    sp.WriteLine(command);
                    sp.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Relay Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }
        public static void TurnOn(int relayNo)
        {
            // Zero or negative numbers send nothing, so a table stored with relay 0 triggers no
            // command; for example, TurnOn(3) sends "X0XON3".
            if (relayNo <= 0)
                return;

            Send(string.Format("X0XON{0}", relayNo));
        }

        public static void TurnOff(int relayNo)
        {
            if (relayNo <= 0)
                return;

            Send(string.Format("X0XOFF{0}", relayNo));
        }

        public static void TurnOnByTable(int tableId)
        {
            using (SQLiteConnection conn =
                   new SQLiteConnection("Data Source=billiard.db;Version=3;"))
            {
                conn.Open();

                string sql =
                @"SELECT relay_no
              FROM tables_data
              WHERE id=@id";

                SQLiteCommand cmd = new SQLiteCommand(sql, conn);
                cmd.Parameters.AddWithValue("@id", tableId);

                object result = cmd.ExecuteScalar();

                // ExecuteScalar gives null when no table has this id and DBNull when relay_no is
                // NULL; either way nothing is sent.
                if (result != null && result != DBNull.Value)
                {
                    TurnOn(Convert.ToInt32(result));
                }
            }
        }

        public static void TurnOffByTable(int tableId)
        {
            using (SQLiteConnection conn =
                   new SQLiteConnection("Data Source=billiard.db;Version=3;"))
            {
                conn.Open();

                string sql =
                @"SELECT relay_no
              FROM tables_data
              WHERE id=@id";

                SQLiteCommand cmd = new SQLiteCommand(sql, conn);
                cmd.Parameters.AddWithValue("@id", tableId);

                object result = cmd.ExecuteScalar();

                if (result != null && result != DBNull.Value)
                {
                    TurnOff(Convert.ToInt32(result));
                }
            }
        }
    }
}
