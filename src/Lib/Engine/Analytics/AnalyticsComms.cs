/*
 * Analytics channel that sends each already serialized event by posting its JSON to a fixed
 * endpoint through the shared web service.
 */
using System;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Core.Logging;

namespace Lib.Engine.Analytics
{
        class AnalyticsComms : Disposable, ILogGenericEventComms
        {
                string url = "https://analytics-logger.example";
                
                public AnalyticsComms()
                {
                }
                
                public event Action OnEnableGenericEventLog;
    
                override public void Dispose()
                {
                        base.Dispose();
                }
        
                /// <summary>
                /// Always reports that it can log. Events given to it are therefore sent at once
                /// rather than queued.
                /// </summary>
                public bool CanLogGenericEvent
                {
                        get { return true; }
                }

		/// <summary>
		/// The tag is not used. Only the JSON body is posted to the url field.
		/// </summary>
		public void LogGenericEvent(string tag, string jsonBlob)
                {
                        Singleton<Services>.Inst.WebService.Post(url, jsonBlob);
		}
	}
}
