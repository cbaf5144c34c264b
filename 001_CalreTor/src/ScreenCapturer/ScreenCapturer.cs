/*
 * Serves screen captures over standard input and output: a command loop reads lines, and each "GET
 * w h offx offy" copies that screen rectangle and writes it to standard output as one binary
 * frame. A frame is the start code, the width and height, the raw pixel bytes, then the end code.
 * The loop runs inside the constructor and ends only through EXIT, end of input, or an exception
 * such as a failed int.Parse, so the constructor does not return normally.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ScreenCapturer {

    public class ScreenCapturer : Form {
        public const string GET_COMMAND = "GET";
        public const string EXIT_COMMAND = "EXIT";

        /// <summary>
        /// BinaryWriter writes both markers as four-byte little-endian unsigned integers, and they
        /// bracket every frame so a reader can check frame boundaries.
        /// </summary>
        public const uint STARTCODE = 9999999;
        public const uint ENDCODE = 6666666;


        public ScreenCapturer() {
            InitializeComponent();
            readCommands();

        }

        private void readCommands() {
            while (true) {
                String input = null;
                // Blank lines are skipped; only a non-empty line is parsed. The end of input ends
                // the program as EXIT does.
                while (input == null || input.Length == 0) {
                    input = Console.In.ReadLine() ?? EXIT_COMMAND;
                }
                // Splitting on single spaces turns a doubled space into an empty token, which
                // changes the token count.
                String[] tokens = input.Split(' ');
                string command = tokens[0];
                switch (command) {
                    case GET_COMMAND:
                        // A GET without exactly four arguments, like any unknown command, is
                        // ignored with no reply.
                        if (tokens.Length == 5) {
                            int w = int.Parse(tokens[1]);
                            int h = int.Parse(tokens[2]);
                            int offx = int.Parse(tokens[3]);
                            int offy = int.Parse(tokens[4]);
                            sendImage(w, h, offx, offy);
                        }
                        break;
                    case EXIT_COMMAND:
                        // No message loop runs while the constructor reads input, so Application.Exit
                        // could not end the program.
                        Environment.Exit(0);
                        return;
                }
            }
        }
        private void sendImage(int w, int h, int offx, int offy) {
            byte[] pixels = getScreenCapture(w, h, offx, offy);

            Stream stdout = Console.OpenStandardOutput();
            BinaryWriter writer = new BinaryWriter(stdout);
           
            // The 12-byte header (start code, width, height) is built in memory and then written
            // in one call.
            using (MemoryStream memoryStream = new MemoryStream()) {
                using (var headerWriter = new BinaryWriter(memoryStream)) {
                    headerWriter.Write(STARTCODE);
                    headerWriter.Write(w);
                    headerWriter.Write(h);
                    byte[] headerBytes = memoryStream.ToArray();
                    writer.Write(headerBytes);
                  
                }
            }

            // The pixel block is stride times height bytes; for GET 100 50 10 20 that is 400 × 50
            // = 20000 bytes, so the frame totals 12 + 20000 + 4 = 20016 bytes.
            writer.Write(pixels);
            writer.Write(ENDCODE);
        }

        private byte[] getScreenCapture(int w, int h, int offx, int offy) {
            DateTime t = DateTime.Now;
            using (Bitmap bmp = new Bitmap(w, h))
            using (Graphics g = Graphics.FromImage(bmp)) {
                // Screen point (offx, offy) lands at the bitmap's top-left corner.
                g.CopyFromScreen(new Point(offx, offy), Point.Empty, new Size(w, h));           
                byte[] data = bitmapToBytes(bmp);            
                double dt = (DateTime.Now - t).TotalMilliseconds;
                Trace.WriteLine("Time required to compose data: " + dt);

                return data;
            }
        }

        private byte[] bitmapToBytes(Bitmap bmp) {
            // Format32bppArgb gives four bytes per pixel, stored blue, green, red, alpha. The copy
            // must finish before UnlockBits, which invalidates Scan0.
            BitmapData bmpData = bmp.LockBits(new Rectangle(new Point(0, 0), bmp.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int byteCount = bmpData.Stride * bmp.Height;
            byte[] bytes = new byte[byteCount];            
            Marshal.Copy(bmpData.Scan0, bytes, 0, byteCount);
            bmp.UnlockBits(bmpData);
            return bytes;

        }
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// While the constructor's command loop runs, this form is not displayed.
        /// </summary>
        private void InitializeComponent() {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(246, 28);
            this.MaximizeBox = false;
            this.Name = "ScreenCapturer";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "Screen Capturer";
            this.ResumeLayout(false);

        }
        private System.ComponentModel.IContainer components;
    }
}
