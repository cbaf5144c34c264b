using System;
using System.Windows;
using Microsoft.Xna.Framework.Media;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using System.Collections.Generic;
using Microsoft.Phone.Scheduler;
using System.Threading;
using System.Linq;
using System.Windows.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.IO.IsolatedStorage;

namespace CalreTor.ScreenCapturer
{
    public partial class MainPage : PhoneApplicationPage
    {
        private const string TASK_NAME = "CaptureScreenTask";
        private static IsolatedStorageSettings _settings = IsolatedStorageSettings.ApplicationSettings;

        /// <summary>
        /// Defaults are auto-run not prevented and a one-minute duration. Every change is saved to
        /// application settings at once.
        /// </summary>
        public static readonly DependencyProperty PreventAutoRunProperty = DependencyProperty.Register("PreventAutoRun", typeof(bool), typeof(MainPage), new PropertyMetadata(false, OnPreventAutoRunChanged));
        public static readonly DependencyProperty DurationProperty = DependencyProperty.Register("Duration", typeof(int), typeof(MainPage), new PropertyMetadata(1, OnDurationChanged));

        private System.ComponentModel.BackgroundWorker _backgroundWorker;

        public MainPage()
        {
            // Stored values are applied before InitializeComponent, so the two-way bindings start
            // from them. Assigning a non-default value fires the change callback, which saves it
            // again.
            if (_settings.Contains("PreventAutoRun"))
                this.PreventAutoRun = (bool)_settings["PreventAutoRun"];

            if (_settings.Contains("Duration"))
                this.Duration = (int)_settings["Duration"];

            InitializeComponent();
        }

        public bool PreventAutoRun
        {
            get { return (bool)this.GetValue(PreventAutoRunProperty); }
            set { this.SetValue(PreventAutoRunProperty, value); }
        }

        private static void OnPreventAutoRunChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var page = sender as MainPage;
            _settings["PreventAutoRun"] = page.PreventAutoRun;
            _settings.Save();
        }

        public int Duration
        {
            get { return (int)this.GetValue(DurationProperty); }
            set { this.SetValue(DurationProperty, value); }
        }

        private static void OnDurationChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var page = sender as MainPage;
            _settings["Duration"] = page.Duration;
            _settings.Save();
        }

        private void OnStartClick(object sender, RoutedEventArgs e)
        {
            if (this.PreventAutoRun)
                this.PreventAutoRun = false;

            StartCaptureTask();
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // A launch opens the page as a new navigation; returning to it does not.
            if (e.NavigationMode == NavigationMode.New && !this.PreventAutoRun)
                StartCaptureTask();

            // The null check keeps a second navigation from starting another worker while one is
            // pending. The completed handler clears the field.
            if (null == _backgroundWorker)
            {
                _backgroundWorker = new System.ComponentModel.BackgroundWorker();
                _backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(delegate (object o, System.ComponentModel.DoWorkEventArgs ev)
                    {
                        // The wait runs on the worker thread, so the page can render first. The
                        // conversion is dispatched back because it builds UI elements and bitmaps.
                        Thread.Sleep(1000);
                        // reissue search for latest images
                        this.Dispatcher.BeginInvoke(() => { CollectCaptures(); });
                    });

                _backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(delegate (object o, System.ComponentModel.RunWorkerCompletedEventArgs ev)
                    {
                        _backgroundWorker = null;
                    });

                _backgroundWorker.RunWorkerAsync();
            }
        }

        private void StartCaptureTask()
        {
            ResourceIntensiveTask task = ScheduledActionService.Find(TASK_NAME) as ResourceIntensiveTask;
            // An action with the same name is removed first, because adding a duplicate name
            // fails.
            if (null != task)
            {
                DeleteTask(TASK_NAME);
            }
            // Expiry counts from now. For example, Duration 5 gives a task that expires five
            // minutes after the tap.
            task = new ResourceIntensiveTask(TASK_NAME)
            {
                ExpirationTime = DateTime.Now.AddMinutes(Duration),
            };

            try
            {
                ScheduledActionService.Add(task);
                // Asks the system to run the agent at once instead of on its normal schedule.
                ScheduledActionService.LaunchForTest(TASK_NAME, TimeSpan.FromSeconds(0));
            }
            catch (InvalidOperationException exception)
            {
                // Only the disabled-by-user error is recognised, by its message text. Any other
                // InvalidOperationException is shown as it is.
                if (exception.Message.Contains("BNS Error: The action is disabled"))
                    MessageBox.Show("Background agents for this application have been disabled by the user.");
                else
                    MessageBox.Show(exception.Message);
            }
        }

        private void DeleteTask(string name)
        {
            try
            {
                // Failures are ignored, so removing a name that is not registered does nothing.
                ScheduledActionService.Remove(name);
            }
            catch (Exception) { }
        }

        private void CollectCaptures()
        {
            // init wp7 UI component to take changes
            SystemTray.ProgressIndicator = new ProgressIndicator() { IsIndeterminate = true, Text = Properties.AppResources.SaveImages, IsVisible = true };

            // The panel is emptied before conversion and refilled afterwards, so it shows what is
            // on disk once all frames are processed.
            ClearRecent();

            // process captured images
            using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Frames are numbered from 1 up to 20 at most. The first missing number ends the
                // pass, so frames after a gap are not converted this time.
                for (int i = 1; i <= 20; i++)
                {
                    string frame = string.Format("capture.{0}.bin", i);
                    string image = string.Format("capture.{0}.jpg", i);
                    if ( false == isoStore.FileExists( frame))
                    {
                        // exit this loop we have run out of entries
                        break;
                    }
                    using (var input = new IsolatedStorageFileStream(frame, System.IO.FileMode.Open, isoStore))
                    {
                        byte[] buffer = new byte[input.Length];
                        input.Read(buffer, 0, buffer.Length);
                        var wbmp = new WriteableBitmap(480, 800);
                        int idx = 0;
                        // Each pixel takes three bytes in a row: the first goes to bits 0–7, the
                        // second to bits 8–15 and the third to bits 16–23 of the packed ARGB
                        // value. A frame therefore needs at least 480 × 800 × 3 = 1,152,000 bytes,
                        // or indexing past the buffer throws.
                        for (int pixel = 0; pixel < 480 * 800; pixel++)
                        {
                            // 0xFF000000 is a uint literal above int.MaxValue, so unchecked keeps
                            // its bits. It sets alpha to 255, which makes every pixel opaque.
                            int color = unchecked((int)0xFF000000);
                            color |= buffer[idx++];
                            color |= buffer[idx++] << 8;
                            color |= buffer[idx++] << 16;

                            wbmp.Pixels[pixel] = color;
                        }
                        using (var output = isoStore.CreateFile(image))
                        {
                            wbmp.SaveJpeg(output, wbmp.PixelWidth, wbmp.PixelHeight, 0, 100);
                        }
                        // The JPEG is reopened for reading after the write stream has closed, so
                        // the library receives the complete file from its start.
                        using (var output = isoStore.OpenFile(image, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                        {
                            // and add to phone gallery
                            using (var library = new MediaLibrary())
                            {
                                library.SavePicture(Properties.AppResources.DefaultNameForPictureHub, output);
                            }
                        }
                    }

                    // The raw frame is deleted only after its JPEG was written and added to the
                    // library, so a frame that throws partway stays on disk.
                    isoStore.DeleteFile(frame);
                }
            }

            LoadRecent();

            // inform UI component no more changes will be done
            SystemTray.ProgressIndicator = null;
        }

        private void LoadRecent()
        {
            // Both maps are keyed by last write time, so two images with the same time make Add
            // throw.
            var fileByTime = new Dictionary<DateTimeOffset, string>();
            var imageByTime = new Dictionary<DateTimeOffset, ImageSource>();
            using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                for (int i = 1; i <= 20; i++)
                {
                    string image = string.Format("capture.{0}.jpg", i);
                    if (false == isoStore.FileExists(image))
                        continue;

                    var moment = isoStore.GetLastWriteTime(image);

                    using (var output = isoStore.OpenFile(image, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        var bmp = new BitmapImage();
                        bmp.SetSource(output);

                        fileByTime.Add(moment, image);
                        imageByTime.Add(moment, bmp);
                    }
                }
            }

            // The newest capture is listed first.
            var timeStamps = imageByTime.Keys.OrderByDescending((item) => item);
            foreach( var entry in timeStamps)
            {
                AddToRecent(imageByTime[entry], fileByTime[entry]);
            }
        }

        private void AddToRecent(ImageSource source, string path)
        {
            var element = new Image() { Source = source, Tag = path, Width = 144, Height = 240, Margin = new Thickness(4) };
            GestureService.GetGestureListener(element).Tap += ImageElement_Tap;
            this.m_latestPanel.Children.Add(element);
        }

        private void ClearRecent()
        {
            this.m_latestPanel.Children.Clear();
        }

        private void ImageElement_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            // The tile's Tag holds the JPEG's isolated-storage name. Only that local copy is
            // deleted; the picture already saved to the media library stays.
            var element = sender as FrameworkElement;
            var path = element.Tag as string;
            using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (isoStore.FileExists(path))
                    isoStore.DeleteFile(path);
            }
            this.m_latestPanel.Children.Remove(element);
        }
    }
}
