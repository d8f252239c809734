/*
 * Polls a thermal sensor over Modbus RTU on a serial port, assembles each full frame of
 * temperature registers, and stores it as a SQLite row plus a false-colour bitmap. Main opens the
 * port, builds the shared ModbusSerialMaster, checks the device with IsDevOnline, then calls
 * ReadIrData every pollinterval ms. ReadIrData is a step machine kept in static fields: step 0
 * reads the model, each later step reads one 64-register block and appends it to irString, and the
 * last step wraps everything as JSON text and hands it to func_irdata. func_irdata parses that
 * text, writes values scaled to tenths through CreateDatabase and InsertData, and renders the
 * image through SaveImg, which enlarges the frame with bicubic interpolation and colours each
 * pixel with GetColor. All state is static, so one process handles one device and one polling
 * loop.
 */
using System;
using System.Linq;
using System.IO.Ports;
using Modbus.Device;

using System.Drawing;
using System.IO;
using System.Threading;

namespace Modbus_Client
{
    /// <summary>
    /// In dev each property holds a whole JSON "key":"value" fragment that ReadIrData concatenates,
    /// while after deserialization in func_irdata, model and irdata hold plain values.
    /// </summary>
    public class JsonTempData
    {
        public string macno { get; set; }
        public string model { get; set; }
        public string irdata { get; set; }
    }
    class Program
    {
        /// <summary>
        /// Milliseconds slept between ReadIrData calls, so one 13-step frame takes at least 13 ×
        /// 200 = 2.6 s plus Modbus transfer time.
        /// </summary>
        private static int pollinterval = 200;
        /// <summary>
        /// Read timeout in ms applied by CreateMRTU; with Retries set to 0 a single missed reply
        /// throws.
        /// </summary>
        private static int TimeoutValue = 1000;
        /// <summary>
        /// Default port name; the first command-line argument replaces it in Main.
        /// </summary>
        private static string cmbPort = "COM7";
        private static string cmbBaud = "115200";
        /// <summary>
        /// Only the first character is checked: N, O or E; anything else leaves the SerialPort
        /// default parity.
        /// </summary>
        private static string cmbParity = "None(0)";
        private static string cmbDataBit = "8";
        private static string cmbStopBit = "1";
        /// <summary>
        /// Modbus slave address; also written to the database ID column and used in the image
        /// folder name, e.g. ID_1.
        /// </summary>
        private static int ID = 1;
        /// <summary>
        /// First register of the IR data; startAddress is reset to this after every frame.
        /// </summary>
        private static ushort initAddress = 0xb0;
        private static ushort startAddress;
        /// <summary>
        /// Registers per block read; 12 blocks × 64 = 768 = 32 × 24 pixels.
        /// </summary>
        private static byte quantity = 64;
        private static int count = 0;
        /// <summary>
        /// Steps per frame including the model-info step: 2 means one 64-register block (8 × 8), 13
        /// means twelve blocks (32 × 24).
        /// </summary>
        private static int count_811 = 2;
        private static int count_812 = 13;  //command counts for single full-frame
        /// <summary>
        /// Length of a ReadIrData cycle; taken from the 812 count, so each cycle is one model read
        /// plus 12 block reads.
        /// </summary>
        private static int Maxcount = count_812;
        /// <summary>
        /// Accumulates comma-separated register values across ReadIrData calls until the frame is
        /// complete.
        /// </summary>
        private static string irString = "";
        private static string jsonData = "";

        /// <summary>
        /// Shared between ReadModelInfo (macno, model) and ReadIrData (irdata); model keeps its
        /// previous value if a later model code matches neither branch.
        /// </summary>
        private static JsonTempData dev = new JsonTempData();

        static SerialPort comPort;
        /// <summary>
        /// Created by CreateMRTU; the polling loop in Main runs as long as it is non-null.
        /// </summary>
        static ModbusSerialMaster MasterMrtu;


        static void Main(string[] args)
        {
            if (args.Length > 0) cmbPort = args[0];
            startAddress = initAddress;
            try
            {
                comPort = new SerialPort();
                comPort.PortName = cmbPort;
                comPort.BaudRate = int.Parse(cmbBaud);
                comPort.DataBits = int.Parse(cmbDataBit);
                if (cmbParity.Substring(0, 1) == "N")
                {
                    comPort.Parity = Parity.None;
                }
                else if (cmbParity.Substring(0, 1) == "O")
                {
                    comPort.Parity = Parity.Odd;
                }
                else if (cmbParity.Substring(0, 1) == "E")
                {
                    comPort.Parity = Parity.Even;
                }
                // Only "0" and "1" are mapped; other strings keep the SerialPort default.
                if (cmbStopBit == "0")
                {
                    comPort.StopBits = StopBits.None;
                }
                else if (cmbStopBit == "1")
                {
                    comPort.StopBits = StopBits.One;
                }
                if (comPort.IsOpen) comPort.Close();
                Thread.Sleep(1000);
                if (!comPort.IsOpen)
                    comPort.Open();
                CreateMRTU();
                // IsDevOnline both checks the ID register and performs a write/read-back
                // handshake; any Modbus exception inside it yields false, leading to the close and
                // return below.
                if (IsDevOnline())
                {
                    Console.WriteLine("Connect OK");
                }
                else
                {
                    Console.WriteLine("Connect Failed 2");
                    if (MasterMrtu != null)
                        MasterMrtu.Dispose();
                    comPort.Close();
                    return;
                }
            }
            catch (Exception)
            {
                // If the port cannot be opened, MasterMrtu is still null, so the polling loop is
                // skipped and Main ends.
                Console.WriteLine("Connect Failed 1");
            }
            
            // There is no exception handling around this loop: a timeout or parse failure inside
            // ReadIrData ends the program.
            while (MasterMrtu != null)
            {
                ReadIrData();
                Thread.Sleep(pollinterval);
            }
        }

        #region Modbus 函数
        /// <summary>
        /// 寫暫存器(多個)
        /// </summary>
        /// <param name="slaveaddress">從機位置（0-255）</param>
        /// <param name="startaddress">開始地址</param>
        /// <param name="data">資料</param>
        /// <param name="numberofpoints">寫入個數</param>
        public static void ModbusMasterWriteHoldingRegisters(byte slaveaddress, ushort startaddress, ushort[] data, ushort numberofpoints)
        {
            // Only the first numberofpoints values of data are sent; Array.Copy throws if data is
            // shorter than that.
            ushort[] data2 = new ushort[numberofpoints];
            Array.Copy(data, 0, data2, 0, numberofpoints);

            MasterMrtu.WriteMultipleRegisters(slaveaddress, startaddress, data2);
        }

        /// <summary>
        /// 讀暫存器
        /// </summary>
        /// <param name="slaveaddress">從機位置（0-255）</param>
        /// <param name="startaddress">起始地址</param>
        /// <param name="numberofpoints">讀取長度</param>
        /// <returns></returns>
        public static ushort[] ModbusMasterReadHoldingRegisters(byte slaveaddress, ushort startaddress, ushort numberofpoints)
        {
            //寄存器返回值
            return MasterMrtu.ReadHoldingRegisters(slaveaddress, startaddress, numberofpoints);
        }

        /// <summary>
        /// 讀取slave設備狀態
        /// </summary>
        /// <returns>是否在線</returns>
        public static  bool IsDevOnline()
        {
            // Reads 0x67 through 0x7e inclusive, 24 registers; the first must equal the slave ID
            // or the result is false.
            byte slaveID = (byte)ID;
            ushort startingAddress = 0x67;   
            ushort lastingAddress = 0x7e;   
            ushort llength = (ushort)(lastingAddress - startingAddress + 1);
            ushort[] resdata;

            bool ret = true;
            try
            {
                resdata = ModbusMasterReadHoldingRegisters(slaveID, startingAddress, llength);
                if (resdata[0] != ID)
                    ret = false;
                // Decimal 68 (0x44), not an offset from 0x67; resdata[0] is reused as the single
                // value 0 to write there.
                startingAddress = 68;
                resdata[0] =0;
                ModbusMasterWriteHoldingRegisters(slaveID, startingAddress, resdata, 1);
                Thread.Sleep(100);
                ushort[] check = ModbusMasterReadHoldingRegisters(slaveID, startingAddress, 1);
                // Repeats the write and read-back, 100 ms apart, until register 68 reads 0; there
                // is no count limit, so it ends only on a match or on an exception, which the
                // catch turns into false.
                while (check[0] != resdata[0])
                {
                    Thread.Sleep(100);
                    ModbusMasterWriteHoldingRegisters(slaveID, startingAddress, resdata, 1);
                    Thread.Sleep(100);
                    check = ModbusMasterReadHoldingRegisters(slaveID, startingAddress, 1);
                }
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }
        /// <summary>
        /// 設置modbus為主機模式
        /// </summary>
        public static  void CreateMRTU()
        {
            if (MasterMrtu != null)
                MasterMrtu.Dispose();   //dispose先前建的master instance
            MasterMrtu = ModbusSerialMaster.CreateRtu(comPort);   //建立master instance
            MasterMrtu.Transport.Retries = 0;   //retry times
            MasterMrtu.Transport.ReadTimeout = TimeoutValue;    //read time out [mini sec]
        }

        #endregion
        /// <summary>
        /// Advances one step per call. Trace for Maxcount 13: call 1 (count 0) reads the model and
        /// leaves startAddress at 0xb0; calls 2–13 read 64 registers at 0xb0, 0xf0, … 0xb0 + 11 ×
        /// 64, and on the 13th call count reaches 13, so the frame is emitted and the state reset.
        /// </summary>
        public static void ReadIrData()
        {
            if (count == 0)
            {
                ReadModelInfo();
            }
            else if (count < Maxcount)
            {
                byte slaveaddr = (byte)ID;

                ushort[] resdata = MasterMrtu.ReadHoldingRegisters(slaveaddr, startAddress, quantity);
                // Values inside a block are comma-joined with no trailing comma.
                for (int i = 0; i < resdata.Length- 1; i++)
                {
                    irString += string.Format("{0},", resdata[i]);
                }
                irString += string.Format("{0}", resdata[resdata.Length - 1]);
            }
            // Skipped on the model step so the first block read still starts at initAddress.
            if (count > 0)
            {
                startAddress = (ushort)(startAddress + quantity);     //詢問暫存器的位置
            }
            count++;

            // Frame complete: reset address and step so the next call begins with ReadModelInfo
            // again. Otherwise, after any block step (count > 1), a comma is appended so blocks
            // join into one list with no trailing comma.
            if (count >= Maxcount)
            {
                startAddress = initAddress;
                count = 0;

                dev.irdata = String.Format("\"irdata\":\"{0}\"", irString);
                // Produces text like {"ID":"1","model":"iSN-812-MRTU","irdata":"v1,v2,…"} from the
                // fragments stored in dev.
                jsonData = "{" + String.Format("{0},{1},{2}", dev.macno, dev.model, dev.irdata) + "}";
                func_irdata(jsonData);

                irString = "";
            }
            else if (count > 1)
                irString += ",";
        }

        /// <summary>
        /// Reads 21 registers from address 100; only registers 100–102 and 120 are inspected.
        /// </summary>
        public static void ReadModelInfo()
        {
            byte slaveaddr = (byte)ID;

            ushort host_ReadHoldingRegisters_addr = 100;

            // This local shadows the static quantity field, so the 64-register block size used by
            // ReadIrData is unchanged.
            ushort quantity = 21;
            ushort[] resdata = MasterMrtu.ReadHoldingRegisters(slaveaddr, host_ReadHoldingRegisters_addr, quantity);
            byte[] _b = new byte[6];
            for (int i = 0; i < 3; i++)
            {
                _b[i * 2] = (byte)((resdata[i] >> 8) & 0xFF);
                _b[i * 2 + 1] = (byte)(resdata[i] & 0xFF);
            }

            dev.macno = String.Format("\"ID\":\"{0}\"", ID);

            ushort model_code = resdata[20];
            // The code is formatted in decimal, so 0x32b becomes "811" and 0x32c becomes "812" in
            // the model text, which func_irdata later matches with Contains.
            if (model_code == 0x32b)
                dev.model = String.Format("\"model\":\"iSN-{0}C-MTCP\"", model_code);
            else if (model_code == 0x32c)
                dev.model = String.Format("\"model\":\"iSN-{0}-MRTU\"", model_code);
        }

        /// <summary>
        /// Receives the JSON assembled by ReadIrData; input whose model lacks "iSN-" is ignored.
        /// </summary>
        public static void func_irdata(string jsondata)
        {
            JsonTempData json = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonTempData>(jsondata);
            string m_dbname = "irdata_lannotra.db";
            string connstr = "Data Source=" + m_dbname + ";";
            string sn = json.macno;
            string model = json.model;
            string irstr = json.irdata;

            if (model.Contains("iSN-"))
            {
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                string imgname = DateTime.Now.ToString("yyyyMMddHHmmss") + ".bmp";   //寫到主機的檔名

                // Geometry defaults to 32 × 24 with 10× zoom (a 320 × 240 image) unless the model
                // names 811, which gives 8 × 8 at 30× (240 × 240).
                int col = 32;
                int row = 24;
                int zoom = 10;
                if (model.Contains("811"))
                {
                    col = 8;
                    row = 8;
                    zoom = 30;
                }
                else if (model.Contains("812"))
                {
                    col = 32;
                    row = 24;
                    zoom = 10;
                }

                // Expects at least col × row values: fewer throw IndexOutOfRangeException, extra
                // ones are ignored, and any value above 32767 makes Convert.ToInt16 throw
                // OverflowException. A register of 253 becomes "25.3" in the stored text while
                // data keeps the raw 253.
                string[] str = irstr.Split(',');
                string irdata = "";
                short[] data = new short[col * row];
                for (int i = 0; i < col * row - 1; i++)
                {
                    irdata += string.Format("{0:F1},", Convert.ToInt16(str[i]) / 10.0);
                    data[i] = Convert.ToInt16(str[i]);
                }
                irdata += string.Format("{0:F1}", Convert.ToInt16(str[col * row - 1]) / 10.0);
                data[col * row - 1] = Convert.ToInt16(str[col * row - 1]);

                // Built from the program's base directory, whereas the database file name is
                // resolved against the current working directory.
                string imgdirpath = AppDomain.CurrentDomain.BaseDirectory + @"ThermalImg\ID_" + ID + @"\";   //包含backslash, 可讓主機擷取不同ID的熱影像與不同時間點
                if (!Directory.Exists(imgdirpath))
                    Directory.CreateDirectory(imgdirpath);

                CreateDatabase(connstr, m_dbname);    //有儲存保證存在或未存在都有建立table;
                InsertData(connstr, timestamp, model, irdata, imgdirpath);  //紀錄此次thermal data的文字
                string imgpath = imgdirpath + imgname;

                // The file name is the current time to the second, taken when imgname was built
                // above.
                SaveImg(data, col, row, zoom, imgpath);
                Console.WriteLine("Data inserted OK");
            }

        }

        /// <summary>
        /// Returns at once when the file already exists; otherwise opening the connection creates
        /// the file and the statement creates the table.
        /// </summary>
        public static void CreateDatabase(string _connstr, string _dbname)
        {
            if (File.Exists(_dbname))
                return;
            using (var conn = new System.Data.SQLite.SQLiteConnection(_connstr))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS unidata (
                    timestamp VARCHAR(30),
                    ID VARCHAR(30),
                    model VARCHAR(30),
                    irdata VARCHAR(8000),
                    imgpath VARCHAR(500)
                );";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Values are bound as $-named parameters rather than spliced into the SQL; ID comes from
        /// the static field, not the argument list, and ExecuteScalar's result is discarded.
        /// </summary>
        public static void InsertData(string _connstr, string timestamp, string model, string irdata, string imgpath)
        {
            using (var conn = new System.Data.SQLite.SQLiteConnection(_connstr))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "INSERT INTO unidata (timestamp, ID, model, irdata, imgpath) VALUES ($timestamp, $ID, $model, $irdata, $imgpath);";

                cmd.Parameters.AddWithValue("$timestamp", timestamp);
                cmd.Parameters.AddWithValue("$ID", ID);
                cmd.Parameters.AddWithValue("$model", model);
                cmd.Parameters.AddWithValue("$irdata", irdata);
                cmd.Parameters.AddWithValue("$imgpath", imgpath);

                cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Enlarges the grid by _zoom in both directions, colours each pixel relative to the
        /// enlarged frame's own minimum and maximum, and writes a 32-bit bitmap.
        /// </summary>
        public static void SaveImg(short[] _rawdata, int _col, int _row, int _zoom, string filename)
        {
            int col_tmp = _col * _zoom;
            int row_tmp = _row * _zoom;

            short[] zoom_data = new short[col_tmp * row_tmp];

            BicubicInterp(_rawdata, _col, _row, ref zoom_data, col_tmp, row_tmp);

            // Min and max of the interpolated data, not of the raw readings; bicubic overshoot can
            // push them slightly past the raw range.
            short maxtemp = zoom_data.Max();
            short mintemp = zoom_data.Min();

            int sumtemp = 0;
            for (int y = 0; y < zoom_data.Length; y++)
            {
                sumtemp += zoom_data[y];
            }
            short meantemp = Convert.ToInt16(Math.Round((double)(sumtemp / zoom_data.Length)));

            // Four bytes per pixel in B, G, R, A order, the in-memory layout of Format32bppRgb on
            // little-endian machines; that format ignores the fourth byte.
            byte[] output = new byte[col_tmp * row_tmp * 4];
            byte RR = 0;
            byte GG = 0;
            byte BB = 0;
            byte AA = 255;

            int kk = 0;

            for (int y = 0; y < row_tmp; y++)
            {
                // Rows are written top to bottom but each row right to left, so the bitmap is
                // mirrored horizontally relative to zoom_data.
                for (int x = col_tmp - 1; x >= 0; x--)
                {
                    GetColor(zoom_data[y * col_tmp + x], maxtemp, mintemp, ref RR, ref GG, ref BB);
                    output[kk] = BB;
                    output[kk + 1] = GG;
                    output[kk + 2] = RR;
                    output[kk + 3] = AA;
                    kk = kk + 4;
                }
            }
            // Any failure while building or saving the bitmap is swallowed by the empty catch, so
            // the database row and the "Data inserted OK" message still appear when no image file
            // is written.
            try
            {
                Bitmap img = new Bitmap(col_tmp, row_tmp, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                var bitmapData = img.LockBits(
                    new Rectangle(0, 0, img.Width, img.Height),
                    System.Drawing.Imaging.ImageLockMode.WriteOnly, img.PixelFormat);

                // One contiguous copy works because at 4 bytes per pixel the stride equals width ×
                // 4 with no row padding.
                System.Runtime.InteropServices.Marshal.Copy(output, 0, bitmapData.Scan0, output.Length);

                img.UnlockBits(bitmapData);
                img.Save(filename);
            }
            catch { }
        }

        /// <summary>
        /// Maps value onto a false-colour palette over [minimum, maximum] with breakpoints at 21.21
        /// %, 31.82 %, 42.42 % and 81.82 % of the range. Example with min 200, max 300: T_1 ≈
        /// 221.2, T_2 ≈ 231.8, T_3 ≈ 242.4, T_4 ≈ 281.8, and value 300 gives R 255, G 0, B 240.
        /// </summary>
        public static void GetColor(short value, short maximum, short minimum, ref byte RR, ref byte GG, ref byte BB)
        {
            double T_1 = 0, T_2 = 0, T_3 = 0, T_4 = 0;

            T_1 = minimum + (maximum - minimum) * 0.2121;
            T_2 = minimum + (maximum - minimum) * 0.3182;
            T_3 = minimum + (maximum - minimum) * 0.4242;
            T_4 = minimum + (maximum - minimum) * 0.8182;
            //=======visible prepreocessing===========
            double visR = 0, visG = 0, visB = 0;
            // Red ramps from 0 at T_2 to 255 at T_3 and stays saturated above. If maximum equals
            // minimum every range is zero, the divisions can yield NaN, and Convert.ToByte then
            // throws.
            visR = 255 / (T_3 - T_2) * value - T_2 * 255 / (T_3 - T_2);
            if (visR > 255) visR = 255;
            else if (visR < 0) visR = 0;

            // Green rises from 0 at minimum to 255 at T_1, holds 255 up to T_3, then falls to 0 at
            // T_4; value == minimum lands in the last branch and gets 0.
            if (value > minimum & value < T_1)
            {
                visG = 255 / (T_1 - minimum) * value - 255 * minimum / (T_1 - minimum);
                if (visG > 255) visG = 255;
                else if (visG < 0) visG = 0;
            }
            else if (value >= T_1 & value <= T_3)
            {
                visG = 255;
            }
            else if (value > T_3)
            {
                visG = 255 / (T_3 - T_4) * value - T_4 * 255 / (T_3 - T_4);
                if (visG > 255) visG = 255;
                else if (visG < 0) visG = 0;
            }
            else if (value > T_4 | value < T_1)
            {
                visG = 0;
            }

            // Blue is 255 below T_1, falls to 0 at T_2, stays 0 through T_4, then rises to at most
            // 240 at maximum, giving the hottest pixels a red-plus-blue tint.
            if (value <= T_2)
            {
                visB = 255 / (T_1 - T_2) * value - 255 * T_2 / (T_1 - T_2);
                if (visB > 255) visB = 255;
                else if (visB < 0) visB = 0;
            }
            else if (value > T_2 & value <= T_4)
            {
                visB = 0;
            }
            else if (value > T_4)
            {
                visB = 240 / (maximum - T_4) * value - T_4 * 240 / (maximum - T_4);
                if (visB > 240) visB = 240;
                else if (visB < 0) visB = 0;
            }

            // Convert.ToByte rounds the clamped doubles to the nearest integer, ties to even.
            RR = Convert.ToByte(visR);
            GG = Convert.ToByte(visG);
            BB = Convert.ToByte(visB);
        }

        /// <summary>
        /// out_array must hold out_x × out_y values; each output pixel is an independent 16-sample
        /// weighted sum from CubicInterp, rounded to short.
        /// </summary>
        public static void BicubicInterp(short[] in_array, int in_x, int in_y, ref short[] out_array, int out_x, int out_y)
        {

            for (int y = 0; y < out_y; y++)
            {
                for (int x = 0; x < out_x; x++)
                {
                    double temp = CubicInterp(in_x, in_y, out_x, out_y, x, y, in_array);
                    // Stores column x at out_x - 1 - x, reversing the column order that
                    // CubicInterp also reverses when reading the source.
                    out_array[y * out_x + out_x - 1 - x] = (short)Math.Round(temp);
                }
            }

        }

        /// <summary>
        /// Cubic convolution weights with a = -0.5 for the four grid points floor(v) - 1 … floor(v)
        /// + 2 around v. Example v = 2.3: points 1, 2, 3, 4 at distances 1.3, 0.3, 0.7, 1.7 get
        /// weights ≈ -0.0735, 0.8155, 0.2895, -0.0315, which sum to 1.
        /// </summary>
        public static (double[], int[]) GetCubicWeight(double v)
        {
            // Please refer: 雙立方內插法
            double a = -0.5;

            // Returned indices may be -1 or past the last column; CubicInterp clamps them.
            int i = (int)Math.Floor(v);

            double[] diff = new double[4];
            double[] temp = new double[4];
            diff[0] = i - v - 1;
            diff[1] = i - v;
            diff[2] = i - v + 1;
            diff[3] = i - v + 2;

            temp[0] = i - 1;
            temp[1] = i;
            temp[2] = i + 1;
            temp[3] = i + 2;

            double[] answer = new double[4];

            for (int n = 0; n < 4; n++)
            {
                double k = Math.Abs(diff[n]);
                double ans2 = 0;
                if (k <= 1)
                {
                    ans2 = (a + 2) * k * k * k - (a + 3) * k * k + 1;
                }
                else if (k < 2)
                {
                    ans2 = a * k * k * k - 5 * a * k * k + 8 * a * k - 4 * a;
                }

                answer[n] = ans2;
            }

            return (answer, Array.ConvertAll<double, int>(temp, x => (int)x)); //輸出的temp有修正成整數、負整數        


        }

        /// <summary>
        /// Maps output pixel (x, y) to source coordinates by the size ratio with no half-pixel
        /// offset, so output 0 aligns with source 0; with zoom 10, x = 23 gives 2.3.
        /// </summary>
        public static double CubicInterp(int in_x, int in_y, int out_x, int out_y, double x, double y, short[] data)
        {
            double _x = x * in_x / out_x;
            double _y = y * in_y / out_y;
            var (a, rx) = GetCubicWeight(_x);
            var (b, ry) = GetCubicWeight(_y);
            double ans = 0;

            // sum of weight*data
            for (int j = 0; j < 4; j++)
            {
                int yy = ry[j];
                // Out-of-range neighbours are clamped to the edge, so border pixels repeat instead
                // of reading outside the array.
                yy = yy < 0 ? 0 : yy;
                yy = yy > in_y - 1 ? in_y - 1 : yy;

                for (int i = 0; i < 4; i++)
                {
                    int xx = rx[i];
                    xx = xx < 0 ? 0 : xx;
                    xx = xx > in_x - 1 ? in_x - 1 : xx;

                    // The source is row-major with in_x columns, and its column is read mirrored
                    // as in_x - 1 - xx.
                    ans += data[yy * in_x + in_x - 1 - xx] * a[i] * b[j];
                }
            }


            return ans;
        }


    }
}
