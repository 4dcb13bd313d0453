// Stand-in for SMO's SQL Server Agent objects: the jobs are the MariaDB server's events (see Server.cs).
using System.Collections.Generic;

namespace Microsoft.SqlServer.Management.Smo.Agent
{
    public class JobServer
    {
        readonly Server _server;

        internal JobServer(Server server)
        {
            _server = server;
        }

        /// <summary>
        /// The events of every schema, as Agent's jobs are server-wide.
        /// </summary>
        public List<Job> Jobs
        {
            get { return _server.Load<Job>("SELECT EVENT_SCHEMA, EVENT_NAME, LAST_ALTERED FROM information_schema.EVENTS"); }
        }
    }

    public class Job : SqlSmoObject { }
}
