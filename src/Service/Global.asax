<%@ Application Codebehind="Global.asax.cs" Inherits="Service.Global" Language="C#" %>
<script runat="server">
    // Mono: try 안의 Response.Redirect 가 낸 스레드 중단이 catch 뒤에 다시 던져지지 않고 스레드에 남아,
    // 그 스레드가 다음에 맡는 요청의 catch 끝에서 터진다. 요청이 끝날 때 남은 중단을 지운다.
    protected void Application_EndRequest(object sender, EventArgs e)
    {
        if ((System.Threading.Thread.CurrentThread.ThreadState & System.Threading.ThreadState.AbortRequested) != 0)
            System.Threading.Thread.ResetAbort();
    }
</script>
