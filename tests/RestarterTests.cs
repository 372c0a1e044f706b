using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Xunit;

namespace tests
{
    public class RestarterTests
    {
        [Fact]
        public void StopsVeltaroAndStartsItAgain()
        {
            string work = AppHost.NewWorkDir();
            using (var server = new Listener(head => Listener.Response("200 OK", Encoding.ASCII.GetBytes("1.0"))))
            {
                var env = new Dictionary<string, string> { ["VELTARO_UPDATE_URL"] = server.Url };
                Process started = null;
                try
                {
                    using (var veltaro = new AppHost("veltaro", work, env))
                    {
                        AppHost.WaitFor(() => server.Count("GET /version.txt ") == 1, "veltaro past its check");
                        using (var restarter = new AppHost("veltaro_restarter", work, env))
                        {
                            Assert.True(restarter.Process.WaitForExit(15000));
                        }
                        Assert.True(veltaro.Process.HasExited);
                        started = Array.Find(Process.GetProcessesByName("veltaro"), p => p.Id != veltaro.Process.Id);
                        Assert.NotNull(started);
                        // the new veltaro runs its update check too
                        AppHost.WaitFor(() => server.Count("GET /version.txt ") == 2, "the new veltaro");
                    }
                }
                finally
                {
                    started?.Kill();
                    started?.WaitForExit();
                }
            }
        }
    }
}
