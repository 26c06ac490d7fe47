/*
 * Drives the QR scanner and browser sign-in flows. QrPicture renders connection text as a QR code
 * centred on a white camera-sized PNG in the device folder, and each test hands that file to the
 * scanner with a camera command. The text is split into ##KEY## sections: a platform, organization
 * and user fill in the login form, while a platform, organization id and identity service address
 * lead through the browser sign-in. The remaining tests cover text that is not connection data and
 * leaving the sign-in page without finishing.
 */
using System;
using System.IO;
using Mobile4.Droid.Localization;
using Xunit;

namespace Mobile4.Tests
{
    /// <summary>Adding an account by QR code, and single sign-on through the identity service.</summary>
    public class QrAndSsoTests
    {
        /// <summary>
        /// Taps the add button, then the single menu action, which the tests expect to open the QR
        /// scanner.
        /// </summary>
        private const string OpenScanner = "tap addButton|menu action_single_text";

        /// <summary>A camera picture (PNG) with the QR code of this text in its middle.</summary>
        private static string QrPicture(string device, string text)
        {
            // The code is 600 by 600 pixels with a quiet zone of 2; Write returns RGBA pixel data,
            // 4 bytes per pixel.
            var writer = new ZXing.BarcodeWriterPixelData
            {
                Format = ZXing.BarcodeFormat.QR_CODE,
                Options = new ZXing.Common.EncodingOptions { Width = 600, Height = 600, Margin = 2 }
            };
            var qr = writer.Write(text);
            // The frame is larger than the code, so the code sits on a white border like a
            // photographed picture.
            int width = 1280, height = 720;
            var rgba = new byte[width * height * 4];
            // 255 in every byte makes each pixel opaque white.
            Array.Fill(rgba, (byte)255);
            for (int y = 0; y < qr.Height; y++)
            {
                // Copies one code row into the frame, offset to centre it. Example for a 600-pixel
                // code: it starts at column (1280-600)/2 = 340 and row (720-600)/2 = 60, so row y
                // starts at byte ((60+y)*1280+340)*4.
                Array.Copy(qr.Pixels, y * qr.Width * 4, rgba, (((height - qr.Height) / 2 + y) * width + (width - qr.Width) / 2) * 4, qr.Width * 4);
            }
            // A random name keeps several pictures in one device folder apart, as in the test that
            // scans two codes.
            string file = Path.Combine(device, "qr-" + Guid.NewGuid().ToString("N") + ".png");
            using (var stream = File.Create(file))
            {
                new StbImageWriteSharp.ImageWriter().WritePng(rgba, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            }
            return file;
        }

        [Fact]
        public void QrCodeWithOrganizationAndUserOpensTheFilledLoginAndConnects()
        {
            string device = Phone.NewDevice();
            string qr = QrPicture(device, "##PLATFORM##http://localhost:5555/docserver/Platform##ORGANIZATION##Peters Engineering##USERNAME##anna");
            var screens = Phone.Run(device, OpenScanner, "camera " + qr + "|wait",
                "type password_editor Anna#2024|menu action_single_text|wait");
            Assert.StartsWith("== ConnectActivity", screens[4]);
            Assert.Contains("TextInputEditText \"Peters Engineering\"", screens[4]);
            Assert.Contains("TextInputEditText \"anna\"", screens[4]);
            Assert.StartsWith("== AccountsActivity", screens[^1]);
            Assert.Contains("username TextView \"anna\"", screens[^1]);
        }

        [Fact]
        public void QrCodeThatIsNoConnectionDataShowsAnErrorAndScanningGoesOn()
        {
            string device = Phone.NewDevice();
            string text = QrPicture(device, "hello");
            string qr = QrPicture(device, "##PLATFORM##http://localhost:5555/docserver/Platform##ORGANIZATION##Peters Engineering##USERNAME##anna");
            // The first picture is plain text and the second a valid code, so the scanner must
            // keep running after the error.
            var screens = Phone.Run(device, OpenScanner, "camera " + text + "|wait", "camera " + qr + "|wait");
            // The message shows for a few seconds while the camera still sees the picture.
            Assert.StartsWith("== QRScanActivity", screens[3]);
            // The message may be on either of the two screens, so both are joined before the
            // check.
            Assert.Contains(StringResources.qr_scan_error, screens[3] + screens[4]);
            Assert.StartsWith("== ConnectActivity", screens[^1]);
        }

        [Fact]
        public void QrCodeWithOrganizationIdSignsInThroughTheIdentityService()
        {
            string device = Phone.NewDevice();
            // The identity service address and organization id together form the authorize URL
            // asserted below.
            string qr = QrPicture(device, "##PLATFORM##http://localhost:5557/docserver/Platform##ORGID##7d2f0a51-3c1e-4b8a-9f60-0a1b2c3d4e01##IDSERVICE##http://127.0.0.1:5556/identity");
            var screens = Phone.Run(device, OpenScanner, "camera " + qr + "|wait|wait|wait",
                "type text1 tom|type text2 Tom#2024|button Sign in|wait");
            Assert.StartsWith("== BrowserActivity: Sign in", screens[^5]);
            // The authorize request may be logged on any screen, so all screens are joined.
            Assert.Contains("browser: http://127.0.0.1:5556/identity/7d2f0a51-3c1e-4b8a-9f60-0a1b2c3d4e01/connect/authorize?", string.Concat(screens));
            Assert.StartsWith("== AccountsActivity", screens[^1]);
            Assert.Contains("username TextView \"tom\"", screens[^1]);
            Assert.Contains("host TextView \"Peters Engineering (localhost:5557", screens[^1]);

            // The next start of the program signs in with the stored token.
            Assert.Contains("connection_status_text TextView \"Connected\"", Phone.Run(device, "back")[0]);
        }

        [Fact]
        public void LeavingTheSignInPageWithoutARedirectCancels()
        {
            string device = Phone.NewDevice();
            // Enters a server address by hand instead of scanning, which leads to the browser
            // sign-in. The second run's back leaves that page without a redirect.
            var screens = Phone.Run(device, OpenScanner, "tap manualConnectionTrigger|type error_text_view localhost:5557|menu action_single_text|wait|wait|wait",
                "back|wait");
            Assert.StartsWith("== BrowserActivity: Sign in", screens[^3]);
            // Both the screen right after leaving and the final one are the address editor:
            // cancelling returns there and stays.
            Assert.StartsWith("== ServerWebAddressEditActivity", screens[^2]);
            Assert.StartsWith("== ServerWebAddressEditActivity", screens[^1]);
        }
    }
}
