/*
 * Renders a caller-supplied string as a distorted picture. The constructor stores the text, checks
 * the size and draws the bitmap at once, so Image is ready when construction returns. Drawing
 * fills a confetti background, shrinks a bold sans-serif font until the text fits, and turns the
 * text into a path. That path is bent toward four randomly inset corners, filled with a hatch
 * brush, and then small ellipses of the same brush are scattered over the whole area. Dispose
 * releases only the bitmap; the Graphics used for drawing is released at the end of drawing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

/// <summary>
/// Provides text with random warping.
/// </summary>
internal class CaptchaImage : IDisposable
{
    /// <summary>
    /// Returns the randomly generated value of the text.
    /// </summary>
    public string Text
    {
        get
        {
            return text;
        }
    }

    /// <summary>
    /// Returns the image with text and noice.
    /// </summary>
    public Bitmap Image
    {
        get
        {
            return image;
        }
    }

    /// <summary>
    /// Returns the width of the Image.
    /// </summary>
    public int Width
    {
        get
        {
            return width;
        }
    }

    /// <summary>
    /// Returns the height of the Image.
    /// </summary>
    public int Height
    {
        get
        {
            return height;
        }
    }

    #region | Fields |

    /// <summary>
    /// Stored as given and returned unchanged by Text; the picture is drawn from this same string.
    /// </summary>
    private readonly string text;
    /// <summary>
    /// One generator per instance, created in the constructor, supplies every corner offset and
    /// noise position.
    /// </summary>
    private readonly Random random;
    private int width;
    private int height;
    private Bitmap image;

    #endregion | Fields |

    /// <summary>
    /// The dimensions are checked before any drawing, so a zero or negative width or height throws
    /// ArgumentOutOfRangeException and no bitmap is created.
    /// </summary>
    public CaptchaImage(string text, int width, int height)
    {
        this.text = text;
        this.random = new Random();

        SetDimensions(width, height);
        GenerateImage();
    }

    /// <summary>
    /// Frees the bitmap that Image returns, so callers must be done with Image before disposing.
    /// </summary>
    public void Dispose()
    {
        if (image != null)
        {
            image.Dispose();
        }
    }

    #region | Private Methods |

    private void SetDimensions(int width, int height)
    {
        if (width <= 0)
            throw new ArgumentOutOfRangeException("width", width, "Argument out of range, must be greater than zero.");
        if (height <= 0)
            throw new ArgumentOutOfRangeException("height", height, "Argument out of range, must be greater than zero.");
        this.width = width;
        this.height = height;
    }

    /// <summary>
    /// Creates the bitmap image.
    /// </summary>
    private void GenerateImage()
    {
        image = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        Graphics graphics = Graphics.FromImage(image);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle rectangle = new Rectangle(0, 0, width, height);

        using (HatchBrush brush1 = new HatchBrush(HatchStyle.SmallConfetti, Color.LightGray, Color.White))
        {
            graphics.FillRectangle(brush1, rectangle);
        }

        //Adjust the font size until the text fits within the image.
        float fontSize = rectangle.Height * 2;
        // Starts at twice the height and steps down by 5 before each measurement: for height 50
        // the first size tried is 95, then 90, and so on. If nothing fits, the loop stops once the
        // size is no longer above 10, so the text may still overflow. When twice the height is not
        // a multiple of 5 the last size can fall below 10, e.g. height 7 gives 14 and then 9.
        do
        {
            fontSize -= 5.0f;
            SizeF size;
            using (Font f = new Font(FontFamily.GenericSansSerif, fontSize, FontStyle.Bold))
            {
                size = graphics.MeasureString(text, f);
            }
            if ((size.Width <= rectangle.Width) && (size.Height <= rectangle.Height)) break;
        } while (fontSize > 10);

        using (HatchBrush brush2 = new HatchBrush(HatchStyle.Percent10, Color.Black, Color.SkyBlue))
        {
            using (StringFormat format = new StringFormat())
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                using (GraphicsPath path = new GraphicsPath())
                {
                    // Reuses the measured fontSize; the centred StringFormat places the path in
                    // the middle of the rectangle before it is warped.
                    path.AddString(text, FontFamily.GenericSansSerif, (int)FontStyle.Bold, fontSize, rectangle, format);
                    // Each corner is pulled inward by a random amount below a quarter of that
                    // dimension; for width 200 the x of the left corners falls between 0 and
                    // 49.75.
                    PointF[] points =
                    {
                        new PointF((float) this.random.Next(rectangle.Width)/4, (float) this.random.Next(rectangle.Height)/4),
                        new PointF(rectangle.Width - (float) this.random.Next(rectangle.Width)/4, (float) this.random.Next(rectangle.Height)/4),
                        new PointF((float) this.random.Next(rectangle.Width)/4, rectangle.Height - (float) this.random.Next(rectangle.Height)/4),
                        new PointF(rectangle.Width - (float) this.random.Next(rectangle.Width)/4, rectangle.Height - (float) this.random.Next(rectangle.Height)/4)
                    };
                    using (Matrix matrix = new Matrix())
                    {
                        // Shifts the warped path 20 pixels to the right.
                        matrix.Translate(20, 0);
                        // Mono's libgdiplus does not implement warping and would empty the path.
                        if (Type.GetType("Mono.Runtime") == null)
                            path.Warp(points, rectangle, matrix, WarpMode.Perspective, 0.4F);
                    }
                    graphics.FillPath(brush2, path);

                    int max = Math.Max(rectangle.Width, rectangle.Height);
                    // The noise count scales with area: 200 by 50 gives 10000 / 30 = 333 ellipses.
                    // Each ellipse is at most max / 50 - 1 pixels across, e.g. 0 to 3 for max 200;
                    // below 50, max / 50 is 0, Next(0) returns 0 and the ellipses have no size.
                    for (int i = 0; i < rectangle.Width * rectangle.Height / 30; i++)
                    {
                        int x = this.random.Next(rectangle.Width);
                        int y = this.random.Next(rectangle.Height);
                        int w = this.random.Next(max / 50);
                        int h = this.random.Next(max / 50);
                        graphics.FillEllipse(brush2, x, y, w, h);
                    }
                }
            }
        }
        graphics.Dispose();
    }

    #endregion | Private Methods |
}
