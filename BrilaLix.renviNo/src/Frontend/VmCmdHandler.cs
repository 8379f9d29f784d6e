namespace BrilaLix.renviNo.Frontend
{
    public class VmCmdHandler
    {
        /// <summary>
        /// Port of the guest's local service on 127.0.0.1.
        /// </summary>
        public static int s_ServerPort = 9999;
    }
}
