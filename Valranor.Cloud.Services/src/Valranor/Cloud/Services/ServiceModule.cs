using System;
using System.Collections.Generic;
using System.ServiceModel;
using Valranor.Cloud.AppBase;

namespace Valranor.Cloud.Services
{
    /// <summary>
    /// The host's service instance: opens the action service (SOAP action.svc, REST
    /// rest-action.svc, as its configuration lists them) and the API (api/) on the instance's URL,
    /// and runs the background work beside them.
    /// </summary>
    public class ServiceModule : IAppServiceModule
    {
        private readonly List<ServiceHostBase> hosts = new List<ServiceHostBase>();

        public void Start(string hostUrl)
        {
            var factory = new ActionServiceHostFactory();
            hosts.Add(factory.CreateServiceHost(typeof(ActionService).FullName, new[] { new Uri(hostUrl) }));
            hosts.Add(factory.CreateServiceHost(typeof(ApiService).FullName, new[] { new Uri(hostUrl + "api/") }));
            foreach (var host in hosts)
            {
                host.Open();
            }

            ActionService.InitializeServicePath(AppDomain.CurrentDomain.BaseDirectory + "App_Data");
            ActionService.StartEmailReceiver();
            ActionService.StartAsyncActionPerformer(Resources.happyDownloader1);
            ActionService.StartSolutionUpdater();
        }

        public void Stop()
        {
            ActionService.StopEmailReceiver();
            ActionService.StopAsyncActionPerformer();
            ActionService.StopSolutionUpdater();
            foreach (var host in hosts)
            {
                host.Close();
            }
        }
    }
}
