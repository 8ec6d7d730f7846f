/*
 * Extension methods for Unity objects that get or add components, manage a ScriptIDComponent, and
 * keep ContextPathComponent bindings current across a hierarchy. Context lookups walk upward:
 * GetContextPath returns the path of the nearest ContextPathComponent on the object or one of its
 * ancestors. Rebinding walks downward: when an object has no component of its own, SetContext and
 * ForceUpdateContext rebind the nearest components among its descendants instead. The
 * ReparentAndUpdateContext overloads change the parent first and rebind afterwards, so the rebind
 * sees the new ancestry.
 */
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Script;
using UnityEngine;
using Logger = Lib.Core.Logging.Logger;

public static class ComponentExtentions
{
	private static Logger log = Log.GetLoggerForClass(typeof(ComponentExtentions));

	public static T GetOrCreateComponent<T>(this Component self) where T : Component
	{
		return GetOrCreateComponent<T>(self.gameObject);
	}

	public static T GetOrCreateComponent<T>(this GameObject self) where T : Component
	{
		// GetComponent returns the first T on the object, so when one already exists no second one
		// is added.
		T result = self.GetComponent<T>();
		if (result == null)
		{
			result = self.AddComponent<T>();
		}
		return result;
	}

	//// SCRIPT ID ////

	public static void SetScriptId(this GameObject self, string scriptId)
	{
		ScriptIDComponent comp = self.GetComponent<ScriptIDComponent>();
		// The two asserts run only when a new component is about to be added; an existing
		// ScriptIDComponent is simply overwritten without these checks.
		if (comp == null)
		{
			DebugUtils.Assert(self.GetComponent<ScriptIDFromContextComponent>() == null, "Cannot add a scriptID to an object with a ScriptIDFromContextComponent. GameObject: ", self.name);
			DebugUtils.Assert(self.GetComponent<ScriptIDRoot>() == null, "Cannot add a scriptID to an object with a ScriptIDRoot. GameObject: ", self.name);
			comp = self.AddComponent<ScriptIDComponent>();
		}
		comp.ScriptID = scriptId;
	}

	public static void RefreshScriptId(this GameObject self)
	{
		ScriptIDComponent comp = self.GetComponent<ScriptIDComponent>();
		if (comp != null)
		{
			// Does nothing when the object has no ScriptIDComponent.
			comp.ForceRefresh();
		}
	}

	public static void RemoveScriptId(this GameObject self)
	{
		ScriptIDComponent comp = self.GetComponent<ScriptIDComponent>();
		if (comp != null)
		{
			// Object.Destroy is deferred to the end of the frame, so GetComponent still finds the
			// component until then, and a SetScriptId call in the same frame would update the
			// component that is about to be removed.
			UnityEngine.Object.Destroy(comp);
		}
	}

	// CONTEXT ////

	public static void SetContext(this GameObject self, string contextStr)
	{
		ContextPathComponent contextPathComp = self.GetComponent<ContextPathComponent>();
		if (contextPathComp != null)
		{
			contextPathComp.Path = contextStr;
		}
		else
		{
			log.Info("No context path on game object: ", StringUtil.EmptyStringBuilder.AppendHierarchy(self).ToString());
			log.Remote("ERROR.ComponentExtensions.SetContext", "No context path component found on \"", self.name, "\", manually adding one. Please add a ContextPathComponent to the object in the prefab.");
			// A component is added only for a non-empty path; with a null or empty contextStr
			// nothing is added, yet the descendants below are still rebound.
			if (!string.IsNullOrEmpty(contextStr))
			{
				contextPathComp = self.AddComponent<ContextPathComponent>();
				contextPathComp.Path = contextStr;
			}
			ForceUpdateContextPathOnChildren(self.transform);
		}
	}

	public static string GetContextPath(this GameObject self)
	{
		ContextPathComponent contextPathComp = self.GetComponent<ContextPathComponent>();
		if (contextPathComp == null)
		{
			// Starts at self, which is checked again and still has no component, then climbs
			// parents until one carries a ContextPathComponent or the root is passed. Example:
			// self and its parent have none and the grandparent has one, so the grandparent's
			// FullContextPath is returned.
			Transform parent = self.transform;
			while ((parent != null) && ((contextPathComp == null) || (contextPathComp.gameObject == self)))
			{
				contextPathComp = parent.GetComponent<ContextPathComponent>();
				parent = parent.parent;
			}
		}

		if (contextPathComp != null)
		{
			return contextPathComp.FullContextPath;
		}
		// No ContextPathComponent was found anywhere up to the root.
		return string.Empty;
	}

	public static void ForceUpdateContext(this GameObject self)
	{
		ContextPathComponent contextPathComp = self.GetComponent<ContextPathComponent>();
		if (contextPathComp != null)
		{
			contextPathComp.ForceFullRebind();
		}
		else
		{
			log.Info("No context path on game object: ", StringUtil.EmptyStringBuilder.AppendHierarchy(self).ToString());
			log.Remote("ERROR.ComponentExtensions.ForceUpdateContext", "No context path component found on \"", self.name, "\". Please add a ContextPathComponent to the object in the prefab.");
			ForceUpdateContextPathOnChildren(self.transform);
		}
	}

	public static string GetNonEditorName(this GameObject self)
	{
		return self.name;
	}

	public static string GetNonEditorName(this Transform self)
	{
		return GetNonEditorName(self.gameObject);
	}

	public static string GetNonEditorName(this MonoBehaviour self)
	{
		return GetNonEditorName(self.gameObject);
	}

	public static void ReparentAndUpdateContext(this GameObject self, GameObject newParent)
	{
		// Assigning Transform.parent keeps the world position; the context rebind has to come
		// after the reparent so it resolves against the new ancestors.
		self.transform.parent = newParent.transform;
		self.ForceUpdateContext();
	}

	public static void ReparentAndUpdateContext(this MonoBehaviour self, GameObject newParent)
	{
		GameObject go = self.gameObject;
		go.transform.parent = newParent.transform;
		go.ForceUpdateContext();
	}

	public static void ReparentAndUpdateContext(this Transform self, GameObject newParent)
	{
		self.parent = newParent.transform;
		self.gameObject.ForceUpdateContext();
	}

	/// <summary>
	/// Rebinds the nearest ContextPathComponent on each branch below parent: a child with a
	/// component is rebound and its own children are not visited here, while a child without one is
	/// searched recursively. Example: child A has a component and child B does not, so A is rebound
	/// and B's children are examined.
	/// </summary>
	private static void ForceUpdateContextPathOnChildren(Transform parent)
	{
		int childCount = parent.childCount;
		for (int i = 0; i < childCount; ++i)
		{
			Transform child = parent.GetChild(i);

			// Try the child
			ContextPathComponent ctx = child.GetComponent<ContextPathComponent>();
			if (ctx)
			{
				ctx.ForceFullRebind();
			}
			else // no context, try the child's children
			{
				ForceUpdateContextPathOnChildren(child);
			}
		}
	}

	public static void SetTagRecursive(this Component self, string tag)
	{
		SetTagRecursive(self.gameObject, tag);
	}

	// Set all tags on a prefab recursively
	public static void SetTagRecursive(this GameObject self, string tag)
	{
		// A null object is ignored, so callers may pass an empty reference.
		if (self == null)
		{
			return;
		}

		self.tag = tag;
		Transform transform = self.transform;
		// Depth-first: the object's own tag is set before each child subtree is visited.
		for (int i = 0; i < transform.childCount; ++i)
		{
			SetTagRecursive(transform.GetChild(i).gameObject, tag);
		}
	}
}
