/*
 * Abstract base for all workers. Subclasses provide DoWork, and this class supplies the default
 * description, hierarchy output and visiting.
 */
using Lib.Core.Logging;
using System;
using System.Text;
using Lib.Core.Utils;
using Lib.Core.Process;

namespace Lib.Core.Worker
{
	public abstract class Worker : Disposable, IWorker
	{
		public abstract WorkResult DoWork();

		public virtual StringBuilder WorkerInfo(StringBuilder builder)
		{
			// By default the description is the runtime type name, for example "FailWorker".
			return builder.Append(this.GetType().Name);
		}

		public virtual StringBuilder HierarchyInfo(StringBuilder builder, char tabSeparator, int tabIndent)
		{
			// A leaf prints as its indented, quoted description. ContainerWorker nests these
			// inside its own output.
			return WorkerInfo(builder.Append(tabSeparator, tabIndent).Append('\"')).Append('\"');
		}

		public virtual void ForAllWorkers(Action<IWorker> callback)
		{
			// Leaves visit only themselves. ContainerWorker adds the recursion into children.
			callback(this);
		}
	}
}
