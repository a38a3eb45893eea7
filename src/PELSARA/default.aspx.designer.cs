namespace Service
{
    public partial class _default
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.HtmlControls.HtmlInputText txtID;

        protected global::System.Web.UI.HtmlControls.HtmlInputPassword txtPWD;

        protected global::System.Web.UI.HtmlControls.HtmlButton btnLogin;
    }
}
