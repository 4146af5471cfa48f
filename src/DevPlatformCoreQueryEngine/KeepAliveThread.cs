using System.Threading;
using Nest;
using ValtaTo.Utilities;

namespace Foundations.CoreQuery
{
    /// <summary>
    /// Pings the Elasticsearch node at an interval while the process runs, without keeping the process alive.
    /// </summary>
    public class KeepAliveThread
    {
        private const int PingIntervalMilliseconds = 60000;

        public void Execute()
        {
            Thread.CurrentThread.IsBackground = true;
            while (true)
            {
                ElasticClient client = ElasticSearchDAL.GetElasticConnector();
                if (client != null && !client.Ping().IsValid)
                {
                    TracerHelper.Error("Elasticsearch node did not answer the keep-alive ping", "Platform", "KeepAliveThread.Execute");
                }
                Thread.Sleep(PingIntervalMilliseconds);
            }
        }
    }
}
