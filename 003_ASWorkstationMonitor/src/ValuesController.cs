/*
 * Sample endpoints under api/Values, where two GET routes return fixed strings.
 */
using System.Web.Http;

namespace ASWorkstationMonitor
{
    [RoutePrefix("api/Values")]
    public class ValuesController : ApiController
    {
        /// <summary>
        /// Reached at api/Values/TestGet1, and the result is a two-element string array.
        /// </summary>
        [Route("TestGet1")]
        public System.Collections.Generic.IEnumerable<string> Get()
        {
            return new string[] { "value1", "value2" };
        }

        [Route("TestGet2")]
        public string Get(int id)
        {
            return "value";
        }

        [Route("")]
        public void Post([FromBody] string value)
        {
        }

        [Route("")]
        public void Put(int id, [FromBody]string value)
        {
        }

        [Route("")]
        public void Delete(int id)
        {
        }
    }
}
