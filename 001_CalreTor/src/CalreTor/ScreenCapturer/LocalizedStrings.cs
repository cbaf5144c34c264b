namespace CalreTor.ScreenCapturer
{
    /// <summary>
    /// Localized resources.
    /// </summary>
    public class LocalizedStrings
    {
        /// <summary>
        /// One shared instance serves every binding made through the LocalizedStrings resource.
        /// </summary>
        private static readonly Properties.AppResources _resources = new Properties.AppResources();

        /// <summary>
        /// App localized resources.
        /// </summary>
        public Properties.AppResources Labels
        {
            get
            {
                return _resources;
            }
        }
    }
}
