namespace Valranor.Cloud.Web.Properties {

    /// <summary>
    ///   Names under which the site page keeps its settings in the session data, and the entity of
    ///   a site's custom page.
    /// </summary>
    public partial class Resources {

        public static string SiteViewStyle => PageMarkup.SiteViewStyle;

        public static string SiteFormStyle => PageMarkup.SiteFormStyle;

        public static string SitePropStyle => PageMarkup.SitePropStyle;

        public static string SiteListStyle => PageMarkup.SiteListStyle;

        public static string SiteHistStyle => PageMarkup.SiteHistStyle;

        public static string SiteMoreStyle => PageMarkup.SiteMoreStyle;

        public static string SiteAuthStyle => PageMarkup.SiteAuthStyle;

        public static string SuffixFormRqstCache => "SiteFormRqst";

        public static string CusSql => "Resource";
    }
}
