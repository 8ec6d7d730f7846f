/*
 * Static helpers that map between blueprint controller paths and their "/objects." static paths in
 * the Context tree. They also read the piece count, find the live BlueprintController for a static
 * path, and test whether an object is, or was created by, a blueprint.
 */
using Game.Controllers.Base;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Utils
{
    public static class BlueprintHelper
    {
        public const string INSTANCE_CURPIECES = "instance.curPieces"; // curPieces

        public static void BuyBlueprint(string type)
        {
            Singleton<RootView>.Inst.BaseComms.CompleteBlueprint(type);
        }

        public static string GetStaticPath(BlueprintController bc)
        {
            return GetStaticPath(bc.FullContextStr);
        }

        /// <summary>
        /// A path containing "objects" is returned with a leading slash ensured; for example
        /// "objects.a" becomes "/objects.a", and "/objects.a" is unchanged.
        /// </summary>
        public static string GetStaticPath(string path)
        {
            //added to handle sorter items with null instances
            if (path.Contains("objects"))
            {
                return path[0] == '/' ? path : "/" + path;
            }
            
            //we have a controller path, look up it's type and modify the path to static
            var bc = Context.Root.Get(path);
            // For a context whose "type.type" is "x", this returns "/objects.x"; when the value is
            // missing the result is "/objects.".
            return "/objects." + bc.GetValueOrElse("type.type", string.Empty);
        }

        public static int GetNumPieces(string staticPath)
        {
            // Returns 0 when the context has no "instance.curPieces" value.
            return Context.Root.Get(staticPath).GetValueOrElse(INSTANCE_CURPIECES, 0);
        }

        public static BlueprintController GetController(string staticPath)
        {
            // Uses "-1" as the id when the static path has no instance id. The method returns null
            // whenever there is no base controller.
            string bcId = Context.Root.GetValueOrElse(staticPath + ".instance.Id", "-1");
            if (Singleton<RootView>.Inst.BaseControl != null)
            {
                return Singleton<RootView>.Inst.BaseControl.FindObj<BlueprintController>(bcId);
            }

            return null;
        }

        public static bool IsBlueprintOrCreatedByBlueprint(Context objectContext)
        {
            return objectContext.GetValueOrElse("tag", string.Empty) == "Blueprint" ||
                   objectContext.GetValueOrElse("creatorType.tag", string.Empty) == "Blueprint";
        }

        /// <summary>
        /// Null or empty paths return false. A path without "objects" is looked up under an
        /// "objects." prefix, so "a" is resolved as "objects.a".
        /// </summary>
        public static bool IsBlueprintOrCreatedByBlueprint(string contextPath)
        {
            if (string.IsNullOrEmpty(contextPath))
            {
                return false;
            }

            return contextPath.Contains("objects")
                ? IsBlueprintOrCreatedByBlueprint(Context.Root.Get(contextPath))
                : IsBlueprintOrCreatedByBlueprint(Context.Root.Get("objects." + contextPath));
        }
    }
}
