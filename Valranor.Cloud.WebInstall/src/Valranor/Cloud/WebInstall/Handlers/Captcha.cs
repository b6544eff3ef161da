using System;
using System.Linq;
using System.Web;

namespace Valranor.Cloud.WebInstall.Handlers
{
    using Valranor.Cloud.AppBase;

    /// <summary>
    ///     The CAPTCHA handler.
    /// </summary>
    public class Captcha : IHttpHandler
    {
        /// <summary>
        ///     The CRPT provider.
        /// </summary>
        private static readonly System.Security.Cryptography.HashAlgorithm CrptProvider;

        /// <summary>
        ///     The random number generator.
        /// </summary>
        private static readonly System.Security.Cryptography.RandomNumberGenerator Random;

        /// <summary>
        ///     Gets a value indicating whether the HTTP handler is reusable.
        /// </summary>
        public bool IsReusable => true;

        /// <summary>
        ///     Initializes static members of the <see cref="Captcha" /> class.
        /// </summary>
        static Captcha()
        {
            Random = System.Security.Cryptography.RandomNumberGenerator.Create();
            CrptProvider = new System.Security.Cryptography.SHA256CryptoServiceProvider();
        }

        /// <summary>
        ///     Determines whether [is valid] [the specified context].
        /// </summary>
        /// <param name="context">
        ///     The context.
        /// </param>
        /// <param name="captchaText">
        ///     The captcha text.
        /// </param>
        /// <returns>
        ///     <c>true</c> if [is valid] [the specified context]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsValid(AppContext context, string captchaText)
        {
            var cookie = context.Request.Cookies[ResourceFiles.CaptchaRequestId];
            if (cookie is null || string.IsNullOrEmpty(cookie.Value) || captchaText is null)
            {
                return false;
            }

            var encodedInputText = System.Text.Encoding.UTF8.GetBytes(captchaText.ToUpperInvariant());
            byte[] hashedInputText;
            lock (Captcha.CrptProvider)
            {
                hashedInputText = Captcha.CrptProvider.ComputeHash(encodedInputText);
            }

            // A solved captcha is good for one check: its cookie value is then claimed in the cache,
            // so a repost of the same cookie and text finds it claimed.
            return string.Equals(cookie.Value, BitConverter.ToString(hashedInputText), StringComparison.Ordinal)
                && context.Cache.Add(ResourceFiles.CaptchaRequestId + cookie.Value, true, null, System.Web.Caching.Cache.NoAbsoluteExpiration, System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.NotRemovable, null) == null;
        }

        /// <summary>
        ///     Processes the specified context.
        /// </summary>
        /// <param name="context">
        ///     The context.
        /// </param>
        public void ProcessRequest(HttpContext context)
        {
            Captcha.ProcessRequest(AppContext.Current);
        }

        /// <summary>
        ///     Processes the request.
        /// </summary>
        /// <param name="context">
        ///     The app context.
        /// </param>
        private static void ProcessRequest(AppContext context)
        {
            const int TextLength = 5;
            var captchaText = Captcha.GenerateRandomText(TextLength);
            var encodedInputText = System.Text.Encoding.UTF8.GetBytes(captchaText.ToUpperInvariant());
            byte[] hashedInputText;
            lock (Captcha.CrptProvider)
            {
                hashedInputText = Captcha.CrptProvider.ComputeHash(encodedInputText);
            }

            context.Response.Cookies.Add(new AppCookie(ResourceFiles.CaptchaRequestId, BitConverter.ToString(hashedInputText)));
            context.Response.Clear();
            context.Response.ContentType = ResourceFiles.ImageMime;
            using (var captchaImage = new CaptchaImage(captchaText, 300, 75))
            {
                captchaImage.Image.Save(context.Response.OutputStream, System.Drawing.Imaging.ImageFormat.Jpeg);
            }

            context.Response.SetCacheControl(HttpCacheability.NoCache, TimeSpan.Zero);
        }

        /// <summary>
        ///     Generates the random text.
        /// </summary>
        /// <param name="length">
        ///     The length.
        /// </param>
        /// <returns>
        ///     The random text.
        /// </returns>
        private static string GenerateRandomText(int length)
        {
            var builder = new System.Text.StringBuilder();
            for (var index = 0; index < length; index++)
            {
                int rangeCheck;
                switch (Captcha.NextInt(0, 4))
                {
                    case 0:
                        rangeCheck = Captcha.NextInt(48, 58);
                        break;
                    case 1:
                        rangeCheck = Captcha.NextInt(65, 91);
                        break;
                    case 2:
                        rangeCheck = Captcha.NextInt(97, 123);
                        break;
                    default:
                        rangeCheck = Captcha.NextInt(48, 58);
                        break;
                }

                builder.Append(System.Convert.ToChar(rangeCheck));
            }

            return builder.ToString();
        }

        /// <summary>
        ///     Returns a random number within the specified range.
        /// </summary>
        /// <param name="minValue">
        ///     The inclusive lower bound.
        /// </param>
        /// <param name="maxValue">
        ///     The exclusive upper bound.
        /// </param>
        /// <returns>
        ///     The random number.
        /// </returns>
        private static int NextInt(int minValue, int maxValue)
        {
            var buffer = new byte[4];
            Captcha.Random.GetBytes(buffer);
            var value = BitConverter.ToUInt32(buffer, 0);
            return minValue + (int)(value % (uint)(maxValue - minValue));
        }
    }
}
