using System;
using System.IO.IsolatedStorage;
using System.Threading;
using CalreTor.ScreenCapturer.Native;
using Microsoft.Phone.Scheduler;

namespace CalreTor.ScreenCapturer.Agent
{
    /// <summary>
    /// Runs the "CaptureScreenTask" that MainPage schedules: each half press of the camera key
    /// writes the screen to the next free capture.N.bin, which MainPage turns into pictures.
    /// </summary>
    public class ScheduledAgent : ScheduledTaskAgent
    {
        private const int MAX_CAPTURES = 20;
        private const int POLL_INTERVAL = 100;

        protected override void OnInvoke(ScheduledTask task)
        {
            var capturer = new Capturer();
            bool wasDown = false;
            using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                while (DateTime.Now < task.ExpirationTime)
                {
                    bool down = capturer.IsKeyDown(PhysicalKeys.Focus);
                    if (down && !wasDown)
                    {
                        int i = 1;
                        while (i <= MAX_CAPTURES && isoStore.FileExists(string.Format("capture.{0}.bin", i)))
                            i++;
                        if (i > MAX_CAPTURES)
                            break;

                        byte[] frame = capturer.CaptureScreenBuffer();
                        using (var output = isoStore.CreateFile(string.Format("capture.{0}.bin", i)))
                        {
                            output.Write(frame, 0, frame.Length);
                        }
                        if (i == MAX_CAPTURES)
                            break;
                    }
                    wasDown = down;
                    // The key is read only between waits on this thread (see Capturer.IsKeyDown).
                    Thread.Sleep(POLL_INTERVAL);
                }
            }

            NotifyComplete();
        }
    }
}
