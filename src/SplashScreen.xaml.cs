using System.Windows;

namespace PDF2WordUI
{
    /// <summary>
    /// Interaction logic for SplashScreen.xaml: shown while the licence is checked and, for a
    /// trial, as a dialog that either goes on to the main window or, once the trial has ended,
    /// only offers the purchase.
    /// </summary>
    public partial class SplashScreen : Window
    {
        private bool purchaseOnly;

        public string Version { get; }

        public bool PurchaseOnly
        {
            get
            {
                return purchaseOnly;
            }

            set
            {
                purchaseOnly = value;
                if (purchaseOnly)
                {
                    TrialText.Text = "Your trial period for PDF2Word has ended. You can purchase a license on the PDF2Word website.";
                    TrialText.Visibility = Visibility.Visible;
                    ContinueButton.Visibility = Visibility.Collapsed;
                }
            }
        }

        public SplashScreen(string version)
        {
            InitializeComponent();
            Version = version;
            VersionText.Text = "Version " + version;
        }

        public SplashScreen(bool trial, bool purchaseOnly, string licensedTo, string version) : this(version)
        {
            if (licensedTo != null)
            {
                LicensedToText.Text = "Licensed to " + licensedTo;
                LicensedToText.Visibility = Visibility.Visible;
            }
            if (trial)
            {
                TrialText.Text = "This is a trial version of PDF2Word.";
                TrialText.Visibility = Visibility.Visible;
                ContinueButton.Visibility = Visibility.Visible;
            }
            PurchaseOnly = purchaseOnly;
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
