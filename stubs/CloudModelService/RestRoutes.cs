// The cloud model service stand-in's REST routes, served over HTTP on 127.0.0.1 from the same
// state as its service contract.
using System;

namespace CloudStandIn
{
    public partial class CloudModelService
    {
        private void StartRest(int port)
        {
        }

        private void StopRest()
        {
        }
    }
}
