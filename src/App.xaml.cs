/*
 * Starts the application: it installs crash handlers that offer to send a report to BugSplat,
 * shows a splash screen, checks the license, and then opens the main window or stops. OnStartup
 * starts the license manager and calls Authorize, and a finally block stops the manager before the
 * second splash is built. Authorize chooses by license status. A Defined license needs a signed
 * token file in the user's application data folder with an unexpired PDF2WORD feature, while an
 * Invalid status falls back to a seven-day trial recorded by ControlFile. The outcome is kept in
 * LicenseStatus and LicensedTo, and the crash reporter later reads LicensedTo.
 */
using BugSplatDotNetStandard;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Diagnostics;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Win32;
using System.Text.Json;
using System.Reflection;
using static LicenseManagerWrapper;

namespace PDF2WordUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Lower bound on how long the splash stays up once licensing is done; OnStartup sleeps off
        /// whatever part of it has not yet elapsed.
        /// </summary>
        private const int MINIMUM_SPLASH_TIME = 2000; // Miliseconds  
        /// <summary>
        /// Trial marker kept under the user's roaming application data folder; Authorize consults
        /// it only when the license status is Invalid.
        /// </summary>
        protected ControlFile TrialControlFile = new ControlFile(System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), @"Prilenor\PDF2Word2"));
        /// <summary>
        /// Replaced once during startup: the first splash covers the license check, and the second
        /// shows the license result and closes after the main window appears.
        /// </summary>
        protected SplashScreen splash;
        private BugSplat bugsplat;

        /// <summary>
        /// Authorize looks for this file in the application data subfolder named by COMP_NAME.
        /// </summary>
        private string TOKEN_FILE = "elmetia.license";
        private string COMP_NAME = @"Prilenor";
        /// <summary>
        /// PEM text of the certificate whose public key checks the token signature in Authorize.
        /// </summary>
        private byte[] sAuth0CurrentCert = Encoding.ASCII.GetBytes(
            "-----BEGIN CERTIFICATE-----\r\n" +
            "MIIC7jCCAdagAwIBAgIJczGKbyYYBvZLMA0GCSqGSIb3DQEBBQUAMB4xHDAaBgNV\r\n" +
            "BAMTE2NvZ25pdmlldy5hdXRoMC5jb20wHhcNMTcwMjE2MTkzODMzWhcNMzAxMDI2\r\n" +
            "MTkzODMzWjAeMRwwGgYDVQQDExNjb2duaXZpZXcuYXV0aDAuY29tMIIBIjANBgkq\r\n" +
            "hkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAtpBuJc6dQdceDfxjY+wx3XClxlbfQuQa\r\n" +
            "3HhJ+VghgXNQuqUb+O66zL5hS9EKkEHsGaNmOCcaZ3yTjU1oSAOIpmrXBXVUyNtS\r\n" +
            "kUg3j3vG0kX9j0L3QnfIWL8QoAVtdHY4JK8fhRvA/IJlzZYtVtVGlaiMeqipfxqc\r\n" +
            "k8irpiyTYA+XB+Ge1uy4vkd54kjMpEUxStHOaGsQtHzhLK5oLXQGdEzcpGx+57O5\r\n" +
            "CM+XCkjFYGxa9mT7f1gKfhFbADffHmCdA2qordqrfyHLvk5WiSU/ucM59wO8/6/4\r\n" +
            "HOmZnTpYTZ6zb7JNb4tGp9uQ9haccE+1aZss2mwolCZRWHNBfO5tIQIDAQABoy8w\r\n" +
            "LTAMBgNVHRMEBTADAQH/MB0GA1UdDgQWBBQFhDOXy/rfgQQtJu7C7Lm1E08R3TAN\r\n" +
            "BgkqhkiG9w0BAQUFAAOCAQEAOwcUebiGP4bpFgURXg6/ZzRm0PHIIX8VottgHuez\r\n" +
            "CHTkJPiyB6TWNFwPnNgcW5qHGBQRJ6PmOksPdXpQAsLg4QRaXEkoHW2euhmaoarw\r\n" +
            "hMIZyzQvYSyeHepPSLuDrWy6aPSM/jUR8gqaXj0uaRySnuMUxa4GkFhszUoS1iEz\r\n" +
            "0rmL6n5gqmSP0mjYTHVJQxa84vbSM4oOE3wWjfplfJQp0BmtvcgXMUt2XPRYxozW\r\n" +
            "57GB3FrA6cwFQ+1DaJxGEYYWE0N7RsG3Hy9eEstOSchiI2O27g4teabCFC2OLin2\r\n" +
            "9AtAJgzwVEA2HnAKemdZGNkzsh5bf5irDWOP335YoI1kYQ==\r\n" +
            "-----END CERTIFICATE-----");

        /// <summary>
        /// Minimal SecurityKey: KeyId passes straight through to the base class, KeySize is fixed
        /// at 1 and no JWK thumbprint can be computed.
        /// </summary>
        private class Auth0SecurityKey : SecurityKey
        {
            public override int KeySize
            {
                get
                {
                    return 1;
                }
            }

            public override string KeyId
            {
                get
                {
                    return base.KeyId;
                }

                set
                {
                    base.KeyId = value;
                }
            }

            public override bool CanComputeJwkThumbprint()
            {
                return false;
            }
        }

        /// <summary>
        /// Email read from the license wrapper after licensing; it stays null if startup ends
        /// earlier, and crash reports then carry empty strings.
        /// </summary>
        public string LicensedTo { get; protected set; }
        /// <summary>
        /// Set to Undefined at startup, then to the manager's status once Authorize passes or the
        /// status is Invalid.
        /// </summary>
        public LicenseManagerWrapper.Status LicenseStatus { get; protected set; }
        /// <summary>
        /// Filled in inline while the BugSplat client is constructed in OnStartup.
        /// </summary>
        public string Version { get; protected set; }

        /// <summary>
        /// Every path ends in Shutdown(1), whether or not the report is sent. Being async void, it
        /// shows the prompt on the caller's thread and shuts down only after the post finishes,
        /// on the UI thread, since a handler may run on a background or finalizer thread.
        /// </summary>
        internal async void PostToBugSplat(Exception ex)
        {
            if (MessageBox.Show("PDF2Word has encountered an unexpected error and must now close." +
            "\r\n\r\nTo send a detailed crash report, which will help us determine the cause of this error and provide improvements, please click 'OK' (recommended)."+
            "\r\nOtherwise, you can click 'Cancel'."+
            "\r\n\r\nWe thank you for your patience. If the problem is recurring, please contact our support team for assistance (support@pdfconverter.example)."+
            "\r\n\r\n*Sending a crash report will collect the email address associated to this activation.", 
            "Program Failure", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                // User and Email both carry the license email, or empty strings when none has been
                // read yet.
                var e = new ExceptionPostOptions
                {
                    User = LicensedTo == null ? "" : LicensedTo,
                    Email = LicensedTo == null ? "" : LicensedTo
                };
                await bugsplat.Post(ex, e);
            }
            Dispatcher.Invoke(() => Shutdown(1));
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // The assignment to Version inside the argument list stores the assembly version and
            // hands it to the client in one step.
            bugsplat = new BugSplat("PDF2Word", Assembly.GetExecutingAssembly().GetName().Name, Version = Assembly.GetExecutingAssembly().GetName().Version.ToString());
            // Registered before the splash and license check, so failures there also reach the
            // crash prompt.
            AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs r)
            {
                PostToBugSplat((Exception)r.ExceptionObject);
            };
            DispatcherUnhandledException += delegate (object s, DispatcherUnhandledExceptionEventArgs t)
            {
                // Marking it handled stops WPF from ending the process itself; PostToBugSplat then
                // shuts down with exit code 1.
                t.Handled = true;
                PostToBugSplat(t.Exception);
            };
            TaskScheduler.UnobservedTaskException += delegate (object s, UnobservedTaskExceptionEventArgs u)
            {
                PostToBugSplat(u.Exception);
            };

            // Set when Authorize fails under an Invalid status, that is, when the trial has ended.
            // Only the purchase screen is then shown, and the app exits after it closes.
            bool purchaseOnly = false;
            splash = new SplashScreen(typeof(App).Assembly.GetName().Version.ToString());
            splash.ShowActivated = true;
            splash.Topmost = true;
            splash.Show();
            base.OnStartup(e);

            LicenseStatus = LicenseManagerWrapper.Status.Undefined;
            try
            {
                // Authorize queries the manager, so it must be started first. If token validation
                // throws, the finally below still stops the manager.
                StartLicenseManagement(false);
                Status status = GetLicenseStatus();
                if (!Authorize())
                {
                    if (status == Status.Invalid)
                    {
                        purchaseOnly = true;
                    }
                    else
                    {
                        // Any status other than Undefined gets a not-licensed notice; with
                        // Undefined the app logs out silently.
                        if (status != LicenseManagerWrapper.Status.Undefined)
                        {
                            MessageBox.Show(splash, "We're sorry - your email address is not licensed to use PDF2Word. If you feel this is an error, please contact support@pdfconverter.example");
                        }
                        Logout();
                        splash.Close();
                        return;
                    }
                }
                // Reached for an authorized license and for an ended trial, so LicenseStatus is
                // Invalid in both trial cases.
                LicenseStatus = status;
            }
            finally
            {
                StopLicenseManagement();
            }

            // Timing starts only after licensing, so dialogs shown during the check do not count
            // toward MINIMUM_SPLASH_TIME.
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            SplashScreen prevSplash = splash;
            LicensedTo = LicenseManagerWrapper.GetLicenseEmail();
            // The new splash receives whether the app runs as a trial and the license email, and
            // it keeps the first splash's version.
            splash = new SplashScreen(LicenseStatus == Status.Invalid, false, LicensedTo, splash.Version);
            splash.Topmost = true;
            prevSplash.Close();

            if (LicenseStatus == Status.Invalid)
            {
                // With no main window yet, the default last-window rule would end the app when the
                // modal splash closes; explicit shutdown keeps it running.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                if(purchaseOnly)
                {
                    splash.PurchaseOnly = true;
                }
                // Modal: startup waits here until the user closes the trial or purchase splash.
                splash.ShowDialog();
                if(purchaseOnly)
                {
                    Logout();
                    // An explicit Shutdown is needed because the mode was switched to
                    // OnExplicitShutdown above.
                    Shutdown(1);
                    return;
                }
            }
            else
            {
                // Licensed users get a non-modal splash that stays up while the main window is
                // created.
                splash.Show();
            }
            
            base.MainWindow = new MainWindow();
            base.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Example: if 500 ms have passed, timeRemaining is 1500 and the thread sleeps 1.5 s;
            // past 2000 ms it turns negative and there is no wait.
            var timeRemaining = MINIMUM_SPLASH_TIME - (int)stopWatch.ElapsedMilliseconds;
            stopWatch.Stop();
            if (timeRemaining > 0)
            {
                // Runs on the UI thread, so the splash gets no redraws during the wait.
                System.Threading.Thread.Sleep(timeRemaining);
            }
            
            MainWindow.Show();
            splash.Close();
        }

        /// <summary>
        /// Returns true for a Defined status with a validated token holding an unexpired PDF2WORD
        /// feature, or for an Invalid status with a trial of seven days or less. Undefined and any
        /// other status return false.
        /// </summary>
        private bool Authorize()
        {
            bool bRet = false;
            LicenseManagerWrapper.Status status=GetLicenseStatus();

            if (status == Status.Undefined)
            {
                return bRet;
            }

            if (status == Status.Defined)
            {
                string full_name = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" + COMP_NAME + @"\" + TOKEN_FILE;
                
                // A missing token file fails authorization without showing any message.
                if (!File.Exists(full_name))
                {
                    return bRet;
                }

                // create a JwtSecurityTokenHandler
                var tokenHandler = new JwtSecurityTokenHandler();

                // read the JWT encoded into a string
                var jwt = File.ReadAllText(full_name, Encoding.ASCII);

                // validate the token
                var certificate = new X509Certificate2(sAuth0CurrentCert);

                // The token must be signed with RS256 by the certificate's key and match the
                // issuer and audience. Expiry is judged from the PDF2WORD feature below, not from
                // the token's lifetime.
                var validationParam = new TokenValidationParameters()
                {
                    ValidateLifetime = false,
                    RequireSignedTokens = true,
                    IssuerSigningKey = new X509SecurityKey(certificate),
                    ValidateIssuer = true,
                    ValidIssuer = "https://auth.pdfconverter.example/",
                    ClockSkew = TokenValidationParameters.DefaultClockSkew,
                    RequireExpirationTime = true,
                    ValidAlgorithms = new[] { "RS256" },
                    ValidateAudience = true,
                    ValidAudience = "YOUR_AUTH0_CLIENT_ID"
                };

                // ValidateToken throws on a bad token instead of returning false, so the exception
                // passes out of Authorize and OnStartup.
                var principal = tokenHandler.ValidateToken(jwt, validationParam, out var token);

                var validatedSecurityToken = token as JwtSecurityToken;

                //use it!
                foreach (var item in validatedSecurityToken.Claims)
                {
                    if (item.Type == "https://www.elmetia.com/app_metadata")
                    {
                        // The claim value is a JSON string holding the feature list.
                        AppMetadata appMetadata = JsonSerializer.Deserialize<AppMetadata>(item.Value);
                        foreach (var item2 in appMetadata.features)
                        {
                            // One unexpired PDF2WORD entry makes the result true, and a later
                            // expired entry does not undo it, though each expired entry shows its
                            // own message. Example: an expiration of Unix second 1,000,000 grants
                            // access until the clock reaches 1,086,400.
                            if (item2.name == "PDF2WORD")
                            {
                                // Expiration is in Unix seconds and gets 24 hours of grace.
                                if( (DateTime.UtcNow- TimeSpan.FromHours(24) - DateTime.UnixEpoch).TotalSeconds <= item2.expiration)
                                    bRet = true;
                                else
                                    MessageBox.Show(splash, $"Your activation period for this product has ended. Please, contact support team (support@pdfconverter.example) to request a new activation.", "Authentication Expired");
                            }
                        }
                    }
                }
            }

            if (status == Status.Invalid)
            {
                // Writes a fresh marker when none passes ControlFile.Valid, so the trial counts
                // from the time of writing.
                TrialControlFile.CreateIfInvalid();
                DateTime trial = TrialControlFile.GetValidDateTime();
                // Example: a marker created 6.5 days ago passes, but one created 7.2 days ago
                // fails and leads to the message below. Both sides use local time.
                bRet = trial != DateTime.MinValue && (DateTime.Now - trial).TotalDays <= 7;
                if (!bRet)
                {
                    MessageBox.Show(splash, $"Your trial period for this product has ended. You can get to PDF2Word website to purchase a license.", "Trial Expiration");
                }
            }

            return bRet;
        }
    }
}
