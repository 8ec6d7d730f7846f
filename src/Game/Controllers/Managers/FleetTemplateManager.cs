/*
 * Collects requests for fleet templates that have no Context yet under the "objects" context and
 * batches them into server requests. Each template name carries its own list of waiting callbacks.
 * Requests stay in mRequests and are marked unsent with RequestId -1. A batch is sent at once when
 * it holds ten distinct templates, or later by OnDone through the scheduler registration.
 * OnRequestResponse matches the returned id to a sent batch, makes any still-missing template
 * inherit from DEFAULT_TEMPLATE, runs every callback with the template name and drops the batch.
 */
using System;
using System.Collections.Generic;

using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Core.Logging;
using Lib.Engine.Event;
using Lib.Core.Process;
using Game.Controllers.Base;
using Game.Entity;

namespace Game.Controllers.Managers {
  public class FleetTemplateManager : Lib.Core.Process.Disposable, ISchedule {
  /// <summary>
  /// Template path that missing templates are made to inherit from after a response arrives without
  /// them.
  /// </summary>
  private const string DEFAULT_TEMPLATE = ">!/objects.FleetTemplateAsteroid0001";
  private const int MAX_TEMPLATES_PER_REQUEST = 10;
  private static Logger log = Log.GetLoggerForClass(typeof(FleetTemplateManager));
  private static int sStaticRequestId = 0;
  /// <summary>
  /// Post-increment hands out 0, 1, 2 and so on, so sent ids never collide with the -1 that marks
  /// an unsent Request.
  /// </summary>
  private static int NextRequestId {
    get { return sStaticRequestId++; }
  }
  private List<Request> mRequests;
  private Context mObjectContext;
  /// <summary>
  /// Looks up the "objects" child of the root context on first use and caches it for later calls.
  /// </summary>
  private Context ObjectContext {
    get {
      if (mObjectContext == null) {
        mObjectContext = Context.Root.Get("objects");
      }
      return mObjectContext;
    }
  }

  /// <summary>
  /// Prefers a request that already holds the template, even one already sent, so a second callback
  /// for a pending template joins the same response. Otherwise it picks the first unsent request,
  /// otherwise it appends a new empty one. Example: "A" sits in sent request 3, so a new callback
  /// for "A" is added there and runs when response 3 arrives.
  /// </summary>
  private Request GetNextRequest(string template) {
    if (mRequests == null) {
      mRequests = new List<Request>();
    }
    Request r = null;
    for (int i = 0; i < mRequests.Count; i++) {
      Request nr = mRequests[i];
      if (nr.TemplateRequests.ContainsKey(template)) {
        return nr;
      }
      if (r == null && nr.RequestId == -1) {
        r = nr;
      }
    }
    if (r != null) {
      return r;
    }
    r = new Request();
    r.RequestId = -1;
    r.TemplateRequests = new Dictionary<string, List<Call<string>>>();
    mRequests.Add(r);
    return r;
  }

  /// <summary>
  /// Drops the request list, so OnRequestResponse and OnDone must check IsDisposed before touching
  /// mRequests.
  /// </summary>
  public override void Dispose() {
    Singleton<Scheduler>.Inst.Unregister(this);
    mRequests = null;
    base.Dispose();
  }

  /// <summary>
  /// "p" never needs a request, and neither does any name that already resolves to a Context under
  /// "objects".
  /// </summary>
  public bool RequiresRequest(string template) {
    return template != "p" && (ObjectContext.Exists(template) as Context) == null;
  }

  /// <summary>
  /// When nothing needs fetching, the callback runs synchronously with the template name.
  /// </summary>
  public void RequestFleetTemplate(string template, Call<string> callback) {
    if (!RequiresRequest(template)) {
      callback.Process(template);
      return;
    }
    Request r = GetNextRequest(template);
    List<Call<string>> callbacks;
    if (!r.TemplateRequests.TryGetValue(template, out callbacks)) {
      callbacks = new List<Call<string>>();
      r.TemplateRequests[template] = callbacks;
    }
    callbacks.Add(callback);
    // Hitting ten distinct templates sends an unsent batch immediately; an already-sent batch just
    // gains the callback. Below ten, registering with the scheduler lets OnDone flush the batch
    // later.
    if (r.TemplateRequests.Count >= MAX_TEMPLATES_PER_REQUEST) {
      if (r.RequestId == -1) {
        log.Info("Maximum requests reached, processing immediately");
        ProcessRequest(r);
      }
    } else {
      Singleton<Scheduler>.Inst.Register(this);
    }
  }

  /// <summary>
  /// The id is assigned before sending so the response can be matched by OnRequestResponse. The
  /// server call gets the main base id, the request id and the batch's template names.
  /// </summary>
  private void ProcessRequest(Request r) {
    r.RequestId = FleetTemplateManager.NextRequestId;
    BaseObjectController home = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("PeakPlay");
    if (home != null) {
      Singleton<RootView>.Inst.BaseComms.GetFleetTemplates(home.Id, r.RequestId, r.FindAllTemplates());
    }
  }

  /// <summary>
  /// Only the batch whose id matches is handled. Each callback runs inside its own try/catch, so
  /// one throwing callback does not stop the rest. An id with no match is only logged.
  /// </summary>
  public void OnRequestResponse(int requestId) {
    if (IsDisposed) {
      return;
    }
    log.Info("Recieved request response for ", requestId, " (", mRequests.Count, " possible requests)");
    Request request;
    for (int i = 0; i < mRequests.Count; i++) {
      request = mRequests[i];
      if (request.RequestId == requestId) {
        foreach (KeyValuePair<string, List<Call<string>>> tr in request.TemplateRequests) {
          string t = tr.Key;
          if (!(ObjectContext.Exists(t) is Context)) {
            log.Remote("ERROR.FleetTemplateManager.OnRequestResponse", "Template ", t, " does not exists on server.");
            // Makes the absent template inherit from the default template before its callbacks
            // run.
            ObjectContext[t + "._inherits"] = DEFAULT_TEMPLATE;
          }
          foreach (Call<string> c in tr.Value) {
            try {
              c.Process(t);
            }
            catch (Exception e) {
              log.Remote("CRITICAL.FleetTemplateManager.OnRequestResponse", "Exception thrown while trying to run callback for ", t, " Exception: ", e);
            }
          }
        }
        // Removing during the index loop is harmless because the method returns right after.
        mRequests.Remove(request);
        return;
      }
    }
    log.Remote("CRITICAL.FleetTemplateManager.OnRequestResponse", "Received unexpected response id");
  }

  public bool OnUpdate(float dt) {
    return true;
  }

  /// <summary>
  /// Sends every batch that is still unsent and holds at least one template; batches already sent
  /// are left waiting for their response.
  /// </summary>
  public void OnDone() {
    if (IsDisposed) {
      return;
    }
    log.Info("Processing Requests after timeout");
    for (int i = 0; i < mRequests.Count; i++) {
      Request r = mRequests[i];
      if (r.RequestId == -1 && r.TemplateRequests.Count > 0) {
        ProcessRequest(r);
      }
    }
  }
  /// <summary>
  /// RequestId is -1 until ProcessRequest sends it. TemplateRequests maps each template name to the
  /// callbacks waiting for it, and its keys form the batch sent to the server.
  /// </summary>
  private class Request : SyviTia {
    public int RequestId;
    public Dictionary<string, List<Call<string>>> TemplateRequests;

    public IEnumerable<string> FindAllTemplates() {
      return this.TemplateRequests.Keys;
    }
  }
}

}
