using System.Windows.Forms;

namespace ScreenCapturer {

    static class Program {
        static void Main() {
            // Returns once the ScreenCapturer form closes, which ends the process.
            Application.Run(new ScreenCapturer());
        }
    }
}
