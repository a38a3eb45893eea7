namespace Service {
    
    
    public partial class Webhard {
        /// <summary>
        /// form1 컨트롤입니다.
        /// </summary>
        /// <remarks>
        /// 자동 생성된 필드입니다.
        /// 수정하려면 필드 선언을 디자이너 파일에서 코드 숨김 파일로 이동합니다.
        /// </remarks>
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        
        /// <summary>
        /// pnlUpload 컨트롤입니다.
        /// </summary>
        /// <remarks>
        /// 자동 생성된 필드입니다.
        /// 수정하려면 필드 선언을 디자이너 파일에서 코드 숨김 파일로 이동합니다.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Panel pnlUpload;
        
        /// <summary>
        /// fileupload 컨트롤입니다.
        /// </summary>
        /// <remarks>
        /// 자동 생성된 필드입니다.
        /// 수정하려면 필드 선언을 디자이너 파일에서 코드 숨김 파일로 이동합니다.
        /// </remarks>
        protected global::System.Web.UI.WebControls.FileUpload fileupload;
        
        /// <summary>
        /// btnUpload 컨트롤입니다.
        /// </summary>
        /// <remarks>
        /// 자동 생성된 필드입니다.
        /// 수정하려면 필드 선언을 디자이너 파일에서 코드 숨김 파일로 이동합니다.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Button btnUpload;
        
        /// <summary>
        /// litFiles 컨트롤입니다.
        /// </summary>
        /// <remarks>
        /// 자동 생성된 필드입니다.
        /// 수정하려면 필드 선언을 디자이너 파일에서 코드 숨김 파일로 이동합니다.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Literal litFiles;
        
        /// <summary>
        /// hdnFileName 컨트롤입니다.
        /// </summary>
        /// <remarks>
        /// 자동 생성된 필드입니다.
        /// 수정하려면 필드 선언을 디자이너 파일에서 코드 숨김 파일로 이동합니다.
        /// </remarks>
        protected global::System.Web.UI.WebControls.HiddenField hdnFileName;
        
        /// <summary>
        /// btnDelete 컨트롤입니다.
        /// </summary>
        /// <remarks>
        /// 자동 생성된 필드입니다.
        /// 수정하려면 필드 선언을 디자이너 파일에서 코드 숨김 파일로 이동합니다.
        /// </remarks>
        protected global::System.Web.UI.WebControls.Button btnDelete;
    }
}
