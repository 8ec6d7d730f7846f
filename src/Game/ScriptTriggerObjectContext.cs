/*
 * Declares script trigger records as an ObjectContext, under the tag "scriptTrigger-object". Its
 * string keys name context-menu and UI-load trigger hooks, breadcrumb settings and visual and tech
 * dependencies. It also has integer flags such as repeatable, a minVersion and maxVersion pair,
 * and one context key, type. It adds no parsing logic and only returns its shared static arrays.
 */
namespace Game {
	public class ScriptTriggerObjectContext : Data.ObjectContext {

		public ScriptTriggerObjectContext() : base() {}
		public ScriptTriggerObjectContext(string n) : base(n) {}
		public ScriptTriggerObjectContext(Lib.Core.Data.NOOP noop) : base(noop) {}

		static string[] stringKeys = { "breadcrumbContextMenuButton", "visualDepends", "triggerOnContextMenuClick", "triggerOnContextMenuDisplay", "contextMenuControllerTypes", "triggerOnUIManagerLoad", "contextMenuControllerTag", "breadcrumbModuleCategory",
                "techDepends", "ctaFx"
        };
		static string[] intKeys = { "repeatable", "showBreadcrumbOnModule", "contextMenuIconIgnoresModuleRestriction", "minVersion", "maxVersion" };
		static string[] floatKeys = { };
		static string[] contextKeys = { "type" };

		public override string ObjectType { get { return "scriptTrigger-object"; } }
        public override string[] StringKeys { get { return stringKeys; } }
        public override string[] IntKeys { get { return intKeys; } }
        public override string[] FloatKeys { get { return floatKeys; } }
        public override string[] ContextKeys { get { return contextKeys; } }

    }
}
