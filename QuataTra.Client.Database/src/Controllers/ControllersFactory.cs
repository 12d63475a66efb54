/*
 * Hands out controllers: each property builds a new instance on every access, so two reads of the
 * same property never share instance state.
 */
namespace QuataTra.Client.Database.Controllers
{
    public class ControllersFactory
    {
        #region public static property

        public static TestController Test
        {
            get { return new TestController(); }
        }

        public static ServersController Server
        {
            get { return new ServersController(); }
        }

        public static OrganizationAuthenticationController OrganizationAuthentication
        {
            get { return new OrganizationAuthenticationController(); }
        }

        /// <summary>
        /// LogController's SaveMessage event is static, so handlers stay attached across these new
        /// instances.
        /// </summary>
        public static LogController Log
        {
            get { return new LogController(); }
        }

        #endregion public static property
    }
}
