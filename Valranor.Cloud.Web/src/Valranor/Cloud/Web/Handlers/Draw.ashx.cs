/*
 * Serves PNG images built from query-string parameters: a text badge over a background image, a
 * vector comment icon, or a distorted captcha. It also has a plain-text endpoint that checks a
 * captcha answer. DrawImage reads width and height, picks the first non-empty value of text, image
 * or turing, and passes one Graphics to the matching drawing method before encoding the bitmap as
 * PNG. Captchas keep no server state: the generated key is upper-cased, SHA-256 hashed and stored
 * as hex in a cookie named after the turing value. IsValid later hashes the submitted answer the
 * same way and compares the two. All hashing goes through one shared HashAlgorithm guarded by a
 * lock.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Valranor.Cloud.AppBase;
using Valranor.Cloud.Render;
using AppContext = Valranor.Cloud.AppBase.AppContext;

namespace Valranor.Cloud.Web.Handlers
{
    /// <summary>
    /// Holds no per-request fields; the only shared state is the static hash and the two random
    /// generators.
    /// </summary>
    public class Draw : IHttpHandler
    {
        /// <summary>
        /// Used both when a captcha is generated and in IsValid. Each ComputeHash call locks on it,
        /// because one HashAlgorithm instance keeps internal state while hashing and cannot process
        /// two inputs at once.
        /// </summary>
        static readonly HashAlgorithm s_hash = new SHA256CryptoServiceProvider();
        /// <summary>
        /// Used only for the captcha's warp corners and noise ellipses; the captcha characters
        /// themselves come from s_secureRandom through NextSecure.
        /// </summary>
        static readonly Random s_random = new Random();
        /// <summary>
        /// Source of the random bytes behind NextSecure, and so behind every captcha character.
        /// </summary>
        static readonly RandomNumberGenerator s_secureRandom = new RNGCryptoServiceProvider();
        /// <summary>
        /// Largest width or height drawn; a larger value asked for is drawn at this size.
        /// </summary>
        const float MaxImageSize = 1024;

        #region IHttpHandler Members

        /// <summary>
        /// Returning true lets ASP.NET reuse one instance across requests, which works because the
        /// handler has no instance state.
        /// </summary>
        public bool IsReusable
        {
            get
            { return true; }
        }

        /// <summary>
        /// Ignores the HttpContext argument and uses AppContext.Current, so all request reads and
        /// response writes go through the application's own wrappers.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            DrawImage(AppContext.Current);
        }

        #endregion IHttpHandler Members

        /// <summary>
        /// Draws the image.
        /// </summary>
        /// <param name="context">The context.</param>
        public static void DrawImage(AppContext context)
        {
            //Size of output image

            float @size;
            // A missing or non-numeric width falls back to 32; a value such as width=2000 is later
            // cut to 1024.
            if (!float.TryParse(context.Request.QueryString["width"], out @size))

            { @size = 32; }

            float height;

            // Height defaults to the width, so ?width=64 alone yields a 64x64 image.
            if (!float.TryParse(context.Request.QueryString["height"], out height))

            { height = @size; }

            // Clamped only from above. The floats are truncated when the bitmap is created, so
            // width=31.9 gives 31 pixels.
            @size = Math.Min(@size, MaxImageSize);
            height = Math.Min(height, MaxImageSize);

            //The text
            string text = context.Request.QueryString["text"];
            // Only one mode runs per request, in the order text, image, turing; an empty value
            // counts as absent.
            string image = context.Request.QueryString["image"];
            string turing = context.Request.QueryString["turing"];

            // Bitmap and Graphics are disposed on every exit path, including the early return of
            // captcha validation. If no mode parameter is set, nothing is drawn and the fresh
            // bitmap is sent as is.
            using (Bitmap bmp = new Bitmap((int)@size, (int)height))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    if (!string.IsNullOrEmpty(text))
                    {
                        // The background file is read from disk again on each text request.
                        string bgFile = File.AttachmentPath + "DrawBg.png";
                        // Only the width is passed, so the badge is drawn as a size-by-size square
                        // at the top-left even when height differs.
                        DrawText(g, text, @size, bgFile);
                    }
                    else if (!string.IsNullOrEmpty(image))
                    {
                        // Icons likewise scale from the width alone.
                        DrawIcon(g, image, @size);
                    }
                    else if (!string.IsNullOrEmpty(turing))
                    {
                        // Validation mode answers with plain text instead of an image and returns
                        // before the PNG is written; the mode value is matched ignoring case.
                        if ("TuringCaptchaValidate".Equals(context.Request.QueryString["mode"], StringComparison.OrdinalIgnoreCase))
                        {
                            context.Response.Clear();
                            context.Response.ContentType = "text/plain";
                            if (Draw.IsValid(context, turing, context.Request.QueryString["captchaText"]))
                            {
                                AppCookieCollection coll = context.Response.Cookies;
                                // On success the cookie is overwritten with an empty value and a
                                // past expiry so the client drops it; a later validation for the
                                // same turing value then finds no cookie and fails.
                                AppCookie cookie = new AppCookie("TURING_VALUE_" + turing, "");
                                cookie.Expires = System.DateTime.Now.AddDays(-1);
                                coll.Add(cookie);
                                context.Response.Write("success");
                            }
                            else
                            {
                                // A wrong, missing or already used answer gets status 400 with a
                                // short text body.
                                context.Response.StatusCode = 400;
                                context.Response.Write("Invalid captcha");
                            }

                            return;
                        }

                        // Five characters drawn from digits and both letter cases; see
                        // GetUniqueKey.
                        string uniqueID = GetUniqueKey(5);
                        // Upper-casing before hashing, matched in IsValid, makes the answer
                        // case-insensitive: key "a7Bq2" and answer "A7BQ2" hash identically.
                        byte[] input = System.Text.Encoding.UTF8.GetBytes(uniqueID.ToUpperInvariant());
                        byte[] hash;
                        lock (s_hash)
                        {
                            hash = s_hash.ComputeHash(input);
                        }
                        // Only the hash, in BitConverter's hyphen-separated hex pairs, goes to the
                        // client. The cookie name includes the turing value, so several captchas
                        // can be pending at once under different turing values.
                        context.Response.Cookies.Add(new AppCookie("TURING_VALUE_" + turing, BitConverter.ToString(hash)));

                        // The int overload fills the whole width-by-height canvas rather than a
                        // square.
                        DrawText(g, uniqueID, (int)@size, (int)height);
                    }

                    // Clear discards anything buffered earlier so the body holds only the PNG
                    // bytes.
                    context.Response.Clear();
                    context.Response.ContentType = "image/png";
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The GDI+ PNG encoder needs a seekable stream, so the image is saved to a
                        // MemoryStream and then written as one byte array.
                        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        context.Response.BinaryWrite(ms.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when the cookie is missing or empty, or when no answer was sent. Otherwise
        /// it hashes the upper-cased answer exactly as DrawImage hashed the key and compares the
        /// hex strings ordinally. It never clears the cookie; DrawImage does that after a success.
        /// </summary>
        public static bool IsValid(AppContext context, string turing, string captchaText)
        {
            AppCookie appCookie = context.Request.Cookies["TURING_VALUE_" + turing];
            if (appCookie == null || string.IsNullOrEmpty(appCookie.Value) || captchaText == null)
            {
                return false;
            }

            byte[] input = Encoding.UTF8.GetBytes(captchaText.ToUpperInvariant());
            byte[] hash;
            lock (s_hash)
            {
                hash = s_hash.ComputeHash(input);
            }
            return string.Equals(appCookie.Value, BitConverter.ToString(hash), StringComparison.Ordinal);
        }

        /// <summary>
        /// Draws a round badge, and for COMMENT, COMMENT_MIRROR or COMMENT_WECHAT in any letter
        /// case, a speech-bubble glyph inside it; any other name leaves only the badge. Coordinates
        /// are written on a 128-unit grid and multiplied by factor.
        /// </summary>
        static void DrawIcon(Graphics g, string name, float @size)
        {
            // For size 64, factor is 0.5: the pens become 2 pixels wide and the white disc spans 4
            // to 60.
            float factor = @size / 128;
            string upperName = name.ToUpperInvariant();
            using (Pen penLine = new Pen(Color.FromArgb(162, 180, 202), factor * 4))
            using (Pen penBg = new Pen(Color.FromArgb(88, 118, 156), factor * 4))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Clearing to transparent keeps the area outside the circles see-through in the
                // PNG.
                g.Clear(Color.Transparent);
                // The gray disc sits 8 units right and down from the white one, so it shows as a
                // drop shadow once the white disc and outline are drawn over it.
                g.FillEllipse(Brushes.LightGray, factor * 16, factor * 16, factor * 111, factor * 111);
                g.FillEllipse(Brushes.White, factor * 8, factor * 8, factor * 112, factor * 112);
                g.DrawEllipse(penLine, factor * 8, factor * 8, factor * 112, factor * 112);

                if (upperName == "COMMENT")
                {
                    DrawCommentShape(g, penBg, factor, false);
                    g.DrawBezier(penBg, factor * 36, factor * 30, factor * 56, factor * 36, factor * 72, factor * 36, factor * 80, factor * 30);
                }
                else if (upperName == "COMMENT_MIRROR")
                {
                    using (Matrix matrix = new Matrix())
                    {
                        // Scaling X by -1 maps each x to -x, so the x values below have size
                        // subtracted and land at size - factor*X, mirroring the glyph inside the
                        // canvas. With size 128, X=36 appears at 92.
                        matrix.Scale(-1f, 1f);
                        g.Transform = matrix;
                        DrawCommentShape(g, penBg, factor, true, size);
                        g.DrawBezier(penBg, factor * 36 - size, factor * 30, factor * 56 - size, factor * 36, factor * 72 - size, factor * 36, factor * 80 - size, factor * 30);

                        g.DrawLine(penBg, (factor * 72 - size), (factor * 44), (factor * 72 - size), (factor * 80));
                        // Restores the identity transform so later drawing on this Graphics is not
                        // mirrored.
                        g.ResetTransform();
                    }
                }
                else if (upperName == "COMMENT_WECHAT")
                {
                    // Same mirrored bubble as COMMENT_MIRROR but without the curve across the top.
                    using (Matrix matrix = new Matrix())
                    {
                        matrix.Scale(-1f, 1f);
                        g.Transform = matrix;
                        DrawCommentShape(g, penBg, factor, true, size);

                        g.DrawLine(penBg, (factor * 72 - size), (factor * 44), (factor * 72 - size), (factor * 80));
                        g.ResetTransform();
                    }
                }
            }
        }

        /// <summary>
        /// Draws the bubble outline as two joined Bézier segments from seven points (DrawBeziers
        /// takes 1 + 3n points), plus a diagonal stroke. When isSlide is set, every x is shifted
        /// left by slideOffset, so a caller drawing under a -1 X scale gets the glyph mirrored back
        /// into view.
        /// </summary>
        static void DrawCommentShape(Graphics g, Pen penBg, float factor, bool isSlide = false, float slideOffset = 0f)
        {
            // Points are truncated to whole pixels here, before any slide offset is applied.
            var points = new[]
            {
                new Point((int)(factor * 56), (int)(factor * 56)),
                new Point((int)(factor * 24), (int)(factor * 24)),
                new Point((int)(factor * 8), (int)(factor * 104)),
                new Point((int)(factor * 56), (int)(factor * 104)),
                new Point((int)(factor * 56), (int)(factor * 104)),
                new Point((int)(factor * 56), (int)(factor * 104)),
                new Point((int)(factor * 64), (int)(factor * 104))
            };

            if (isSlide)
            {
                for (var i = 0; i < points.Length; i++)
                {
                    // Points are structs, so the array element is changed in place through its
                    // index; a loop variable copy would leave the array untouched.
                    points[i].X = (int)(points[i].X - slideOffset);

                }
                g.DrawBeziers(penBg, points);
                g.DrawLine(penBg, factor * 36 - slideOffset, factor * 36, factor * 62 - slideOffset, factor * 62);
            }
            else
            {
                g.DrawBeziers(penBg, points);
                g.DrawLine(penBg, factor * 36, factor * 36, factor * 62, factor * 62);
            }
        }

        /// <summary>
        /// Renders a short label centered on the background image, stretched to a square of the
        /// given size. The label is upper-cased and, when longer than four characters, cut to three
        /// plus "..": "Facebook" becomes "FAC..", while "Sina" stays "SINA".
        /// </summary>
        static void DrawText(Graphics g, string text, float size, string bgFile)
        {
            //Letter color
            string newText = text.ToUpperInvariant();
            // The colour is chosen from the original, case-sensitive text, so "Facebook" gets the
            // blue brush but "facebook" falls back to dark gray.
            Brush brush = GetBrush(text);
            if (newText.Length > 4)
            {
                newText = newText.Substring(0, 3) + "..";
            }

            //BG image
            using (Bitmap image = new Bitmap(bgFile))
            {
                //Draws text using the font and text read from the query string
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.AntiAlias;

                //Text Rendering
                g.TextRenderingHint = TextRenderingHint.AntiAlias;

                //Height of background image
                float scale = size / image.Width;
                // scale cancels the image width, so height and the starting font size are both the
                // requested size truncated to int; for size 64 both start at 64.
                int height = (int)(image.Width * scale), nFontSize = (int)(image.Width * scale);

                SizeF textSize;
                using (Font testFont = new Font("Arial", nFontSize, FontStyle.Bold))
                {
                    textSize = g.MeasureString(newText, testFont);
                }
                // Shrinks the font one point at a time until the measured text is no wider than
                // the square; only width is checked, not height.
                while (textSize.Width > height)
                {
                    nFontSize--;
                    using (Font testFont = new Font("Arial", nFontSize, FontStyle.Bold))
                    {
                        textSize = g.MeasureString(newText, testFont);
                    }
                }

                using (Font font = new Font("arial", nFontSize, FontStyle.Bold))
                {
                    using (StringFormat sf = new StringFormat())
                    {
                        // Background and text share one square rectangle anchored at the origin,
                        // with the text centered both ways.
                        Rectangle rect = new Rectangle(0, 0, height, height);
                        g.DrawImage(image, rect);
                        sf.Alignment = StringAlignment.Center;
                        sf.LineAlignment = StringAlignment.Center;
                        g.DrawString(newText, font, brush, rect, sf);
                    }
                }
            }
        }

        /// <summary>
        /// Maps exact, case-sensitive names to one of several fixed colours by group; unmatched
        /// names get the shared DarkGray system brush.
        /// </summary>
        static Brush GetBrush(string text)
        {
            switch (text)
            {
                case "QQ":
                case "IDCard":
                case "Baidu":
                case "Tmall":
                case "Sina":
                case "Qzone":
                case "GooglePlus":
                case "LinkedIn":
                case "Twitter":
                case "Facebook":
                case "Sohu":
                case "Wechat":
                    return new SolidBrush(Color.FromArgb(41, 80, 161));

                case "WechatMoments":
                case "Alipay":
                case "Citic":
                case "Spdb":
                case "Psbc":
                case "Hxb":
                case "Boc":
                case "Icbc":
                case "Cmbc":
                case "Abc":
                case "Ccb":
                    return new SolidBrush(Color.FromArgb(38, 86, 32));

                case "Password":
                case "Pin":
                case "Key":
                case "Lock":
                case "Unlock":
                case "Shield":
                case "Fingerprint":
                case "Camera":
                case "Usb":
                case "Iphone":
                case "Android":
                case "Ipad":
                    return new SolidBrush(Color.FromArgb(222, 73, 0));

                case "Windows8":
                case "Serial":
                case "Box":
                case "Recycle":
                case "UserOff":
                case "User":
                case "User1":
                case "Users":
                case "Users1":
                case "User2":
                case "Users2":
                case "MenPhoto":
                case "WomenPhoto":
                case "MenMobile":
                case "WomenMobile":
                case "Vcard":
                case "Alarm":
                    return new SolidBrush(Color.FromArgb(198, 148, 32));

                case "Display":
                case "RedPacket":
                case "Gift":
                case "Giftcard":
                case "Prize":
                case "Balance":
                case "MoneyBag":
                    return new SolidBrush(Color.FromArgb(240, 60, 60));

                case "SendOut":
                case "Pay":
                case "Cart":
                case "CartFull":
                case "CreditCard":
                case "Bank":
                case "Market":
                case "Shop":
                case "BarCode":
                case "Printer":
                case "Mall":
                    return new SolidBrush(Color.FromArgb(30, 117, 74));

                case "Speaker":
                case "Volume":
                case "Lightbulb":
                case "Mute":
                case "Download":
                case "Download1":
                case "Upload":
                case "Upload1":
                case "Download2":
                case "Download3":
                case "Upload2":
                case "Upload3":
                case "Vibrate":
                case "VibrateOff":
                case "MusicOn":
                case "MusicOff":
                    return new SolidBrush(Color.FromArgb(4, 136, 120));

                case "Chat":
                case "CallRecord":
                case "Incoming":
                case "Outgoing":
                case "Missed":
                case "VoiceMail":
                case "VideoCallMissed":
                case "VideoCall":
                case "CallAccept":
                case "CallReject":
                    return new SolidBrush(Color.FromArgb(98, 146, 194));

                case "Link":
                case "Phone":
                case "Mobile":
                case "Fax":
                    return new SolidBrush(Color.FromArgb(159, 150, 24));

                case "Baby":
                    return new SolidBrush(Color.FromArgb(214, 51, 68));

                case "Qrcode":
                case "BrightnessLow":
                    return new SolidBrush(Color.FromArgb(255, 123, 8));

                case "Plus":
                case "PlusCircle":
                case "Minus":
                case "MinusCircle":
                case "Error":
                case "ErrorCircle":
                case "Question":
                case "QuestionCircle":
                case "Checked":
                case "CheckedCircle":
                case "Barberpole":
                case "Help":
                    return new SolidBrush(Color.FromArgb(231, 166, 2));

                case "House":
                case "Lift":
                case "Water":
                case "Food":
                    return new SolidBrush(Color.FromArgb(20, 20, 20));

                default:
                    return Brushes.DarkGray;
            }
        }

        /// <summary>
        /// Returns a value from minValue up to but not including maxValue, taking four secure
        /// random bytes as an unsigned integer modulo the range. For (48, 58) the range is 10, so a
        /// raw value of 1234567 gives 48 + 7 = 55, the digit '7'. maxValue must be greater than
        /// minValue.
        /// </summary>
        static int NextSecure(int minValue, int maxValue)
        {
            byte[] buffer = new byte[4];
            s_secureRandom.GetBytes(buffer);
            uint value = BitConverter.ToUInt32(buffer, 0);
            return minValue + (int)(value % (uint)(maxValue - minValue));
        }

        /// <summary>
        /// Builds maxsize characters. Each one first picks a class from 0 to 3: 0 and 3 both give a
        /// digit, 1 an uppercase letter (65 to 90) and 2 a lowercase letter (97 to 122), so on
        /// average half the characters are digits.
        /// </summary>
        static string GetUniqueKey(int maxsize)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < maxsize; i++)
            {
                char c;
                int rand = NextSecure(0, 4);
                switch (rand)
                {
                    case 0: c = Convert.ToChar(NextSecure(48, 58)); break;
                    case 1: c = Convert.ToChar(NextSecure(65, 91)); break;
                    case 2: c = Convert.ToChar(NextSecure(97, 123)); break;
                    default: c = Convert.ToChar(NextSecure(48, 58)); break;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Draws a captcha: a confetti background, then the text as a perspective-warped path
        /// filled with a hatch, then many small hatch-filled ellipses as noise. Unlike the badge
        /// overload, it uses the full width and height.
        /// </summary>
        static void DrawText(Graphics g, string text, int width, int height)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            //Rectangle for drawing.
            Rectangle r = new Rectangle(0, 0, width, height);

            using (HatchBrush p = new HatchBrush(HatchStyle.SmallConfetti, Color.LightGray, Color.White))
            {
                g.FillRectangle(p, r);
            }

            //Find a large as font as possible
            float fontHeight = r.Height + 1;
            // fontHeight starts at height + 1 and is decremented before each try, so the first
            // candidate equals the canvas height; the loop stops at the first size whose measured
            // width fits.
            do
            {
                fontHeight--;
                using (var font = new Font(FontFamily.GenericSansSerif, fontHeight, FontStyle.Bold))
                {
                    var size = g.MeasureString(text, font);

                    if (size.Width <= r.Width) break;
                }
            }
            while (true);

            using (var font = new Font(FontFamily.GenericSansSerif, fontHeight, FontStyle.Bold))
            using (var sf = new StringFormat())
            using (var path = new GraphicsPath())
            using (var m = new Matrix())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;

                // The path's em size is capped at 75, independent of the fitted font, so on large
                // canvases the text is drawn smaller than the measured fit.
                float fontSizeInEm = fontHeight > 75 ? 75 : fontHeight;
                path.AddString(text, font.FontFamily, (int)font.Style, fontSizeInEm, r, sf);

                //Sorurce points
                PointF[] sourcePoints = new[]
                    {
                    new PointF(s_random.Next(r.Width) / 4f, s_random.Next(r.Height) / 4f),
                    new PointF(r.Width - s_random.Next(r.Width) / 4f, s_random.Next(r.Height) / 4f),
                    new PointF(s_random.Next(r.Width) / 4f, r.Height - s_random.Next(r.Height) / 4f),
                    new PointF(r.Width - s_random.Next(r.Width) / 4f, r.Height - s_random.Next(r.Height) / 4f)
                };

                // The four points built above are where Warp moves the upper-left, upper-right,
                // lower-left and lower-right corners of r. Each corner is pulled inward by up to a
                // quarter of the width and height. The zero translation leaves m as the identity.
                m.Translate(0f, 0f);
                // Mono's libgdiplus does not implement warping and would empty the path.
                if (Type.GetType("Mono.Runtime") == null)
                    path.Warp(sourcePoints, r, m, WarpMode.Perspective, 0f);
                // The warped path is filled with the same black-on-sky-blue hatch later used for
                // the noise.
                using (HatchBrush p = new HatchBrush(HatchStyle.Percent10, Color.Black, Color.SkyBlue))
                {
                    g.FillPath(p, path);
                }

                // Draws ellipses over the image to act as noise
                int length = Math.Max(r.Width, r.Height);
                // About one ellipse per 30 pixels: a 100x40 canvas gets 4000 / 30 = 133.
                for (int i = 0; i < (int)(r.Width * r.Height / 30f); i++)
                {
                    int x = s_random.Next(r.Width);
                    int y = s_random.Next(r.Height);
                    // Ellipse sizes stay below length / 50. With a length of 100 they are 0 or 1
                    // pixel; below 50 pixels, length / 50 is 0, Random.Next(0) returns 0, and
                    // every ellipse is empty.
                    int w = s_random.Next(length / 50);
                    int h = s_random.Next(length / 50);

                    using (HatchBrush p = new HatchBrush(HatchStyle.Percent10, Color.Black, Color.SkyBlue))
                    {
                        g.FillEllipse(p, x, y, w, h);
                    }
                }
            }
        }
    }
}
