/*
 * Base class for workers that own child workers. It extends the visiting and description methods
 * of Worker so that they recurse into the Children sequence.
 */
using System.Collections.Generic;
using System;
using System.Text;

namespace Lib.Core.Worker
{
	public abstract class ContainerWorker : Worker
	{
		protected abstract IEnumerable<IWorker> Children
		{
			get;
		}

		public override void ForAllWorkers(Action<IWorker> callback)
		{
			// Pre-order: the callback sees this container before any of its descendants.
			base.ForAllWorkers(callback);

			var workers = Children;
			if(workers != null)
			{
				foreach(var worker in workers)
				{
					worker.ForAllWorkers(callback);
				}
			}
		}

		public override StringBuilder HierarchyInfo(StringBuilder builder, char tabSeparator, int tabIndent)
		{
			var workers = Children;
			if(workers == null)
			{
				// Without children, the output is the bare WorkerInfo text, without indentation or
				// quotes.
				return WorkerInfo(builder);
			}

			// Writes a JSON-like object whose key is this worker's info and whose value is an
			// array of its children. Each child is indented two levels deeper.
			builder.Append(tabSeparator, tabIndent).Append("{\n");

			builder.Append(tabSeparator, tabIndent + 1).Append('\"');
			builder = WorkerInfo(builder).Append("\":\n");

			builder.Append(tabSeparator, tabIndent + 1).Append("[\n");
			bool addComma = false;
			foreach(var worker in workers)
			{
				// The separator goes before every child except the first, so the array has no
				// trailing comma.
				if(addComma)
				{
					builder.Append(",\n");
				}
				addComma = true;

				worker.HierarchyInfo(builder, tabSeparator, tabIndent + 2);
			}
			builder.Append('\n').Append(tabSeparator, tabIndent + 1).Append("]\n");

			builder.Append(tabSeparator, tabIndent).Append("}\n");

			return builder;
		}
	}
}
