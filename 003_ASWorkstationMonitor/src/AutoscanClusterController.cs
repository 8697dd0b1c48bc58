/*
 * Serves cluster dashboard data over HTTP GET by passing each request to an IAutoscanCluster
 * connector and turning empty results or lookup failures into error status codes. The connector
 * can be injected through the constructor or the setter; otherwise the property getter builds one
 * on first use. The three Get overloads return the whole dashboard, one cluster by id, or one
 * workstation inside a cluster.
 */
using System;
using System.Net;
using System.Web.Http;
using ASWorkstationMonitor.data;
using ASWorkstationMonitor.data.api;

namespace ASWorkstationMonitor
{
    [RoutePrefix("api/autoscancluster")]
    public class AutoscanClusterController : ApiController
    {
        private IAutoscanCluster dashBoardConnector;
        public IAutoscanCluster DashBoardConnector
        {
            get
            {
				if (dashBoardConnector == null)
				{
					// Lazily created on first access, so a controller built with the parameterless
					// constructor gets an AutoscanClusterAPI constructed with null.
					dashBoardConnector = new AutoscanClusterAPI(null);
				}
                return dashBoardConnector;
            }
            set { dashBoardConnector = value; }
        }

        public AutoscanClusterController()
        {
            // Leaving the field null defers connector creation to the DashBoardConnector getter.
            dashBoardConnector = null;
        }

        public AutoscanClusterController(IAutoscanCluster autoscanDashboardConnector)
        {
            dashBoardConnector = autoscanDashboardConnector;
        }

        [Route("")]
        [HttpGet]
        public IHttpActionResult Get()
        {
            var result = DashBoardConnector.Dashboard();
            if (result == null)
            {
                // A null dashboard maps to 204 rather than 404, since the collection route itself
                // exists.
                return Content(HttpStatusCode.NoContent, "Dashboard Service did not return any results");
            }
            return Ok(result);
        }

        [Route("{id}")]
        [HttpGet]
        public IHttpActionResult Get(int id)
        {
            var result = DashBoardConnector.ClusterById(id);
            if (result == null)
            {
                // For example, id 7 with no match yields 404 with "Cluster 7 not found".
                return Content(HttpStatusCode.NotFound, string.Format("Cluster {0} not found", id));
            }
            return Ok(result);
        }


        /// <summary>
        /// Unlike the other two actions, this one carries no route attribute.
        /// </summary>
        public IHttpActionResult Get(int id, int workstationId)
        {
            Workstation result;
            // Only this lookup is wrapped, so any exception it throws becomes a 404 carrying the
            // exception message, while the other actions let exceptions propagate.
            try
            {
                result = DashBoardConnector.WorkstationById(id, workstationId);
            }
            catch (Exception e)
            {
                return Content(HttpStatusCode.NotFound, e.Message);
            }
            if (result == null)
            {
                return Content(HttpStatusCode.NotFound, string.Format("workstation {0} not found on cluster {1}", workstationId, id));
            }
            return Ok(result);
        }
    }
}
