/*
 * Checks game data under the root context's "objects" node. Each object that is a context is
 * wrapped with its key and its "tag" value, then passed in turn to each registered check. Failures
 * are counted and logged as errors without stopping the run. A second, separately timed stage then
 * requires every fallback type listed by MetaController to exist among the objects, and throws if
 * one is missing. RunValidation is the public entry point, and it rebuilds the list of checks on
 * each call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Game.Controllers;
using Game.Controllers.Base;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Serialization;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game {
    public static class GameStateValidation {
        private const string LAST_RELEASE_KEYS = "ReleasedObjectKeys.json";
        private static Logger log = Log.GetLoggerForClass(typeof(GameStateValidation));

        /// <summary>
        /// Carries one object's context, its key (as Type) and its tag to the checks. A single
        /// instance is shared by all checks for that object, which is why a check must not change
        /// it.
        /// </summary>
        private sealed class ValidationData : SyviTia {
            internal ValidationData(Context ctx, string type, string tag) {
                CurrentContext = ctx;
                Type = type;
                Tag = tag;
            }

            //Note, a validation function should NEVER modify the CurrentContext!
            internal Context CurrentContext { get; private set; }
            internal string Type { get; private set; }
            internal string Tag { get; private set; }
        }

        /// <summary>
        /// A failed result pairs Success false with a message and the data that failed.
        /// RunValidation reads only Success and ErrorMsg.
        /// </summary>
        private struct ValidationResult {
            internal bool Success;
            internal string ErrorMsg;
            internal ValidationData ErrorContext;

            /// <summary>
            /// Builds a fresh value on each read, with an empty message and no error context.
            /// </summary>
            internal static ValidationResult OK {
                get {
                    ValidationResult result = new ValidationResult();
                    result.Success = true;
                    result.ErrorMsg = string.Empty;
                    result.ErrorContext = null;
                    return result;
                }
            }

            internal static ValidationResult Error(ValidationData data, string errMessage) {
                ValidationResult result = new ValidationResult();
                result.Success = false;
                result.ErrorMsg = errMessage;
                result.ErrorContext = data;
                return result;
            }
        }

        //When you add a new validation function, remember to register it here as well!
        private static void RegisterValidationFunctions(List<Func<ValidationData, ValidationResult>> validationFunctions) {
            // Checks run in this order for every object. All of them run even after one fails, so
            // one object can add several errors to the total.
            validationFunctions.Add(Validate_Blueprints);
            validationFunctions.Add(Validate_NoTokensForPersistentComponents);
            validationFunctions.Add(Validate_References);
            validationFunctions.Add(Validate_DependsOnReferences);
        }

        #region Validation functions
        /// <summary>
        /// Only objects tagged "Blueprint" are checked. A missing "pieces" value defaults to 0 and
        /// fails unless either dependsOn string contains "Unobtainium". For example, pieces 0 with
        /// dependsOn "Unobtainium,X" passes, while pieces 0 with dependsOn "X" fails.
        /// </summary>
        private static ValidationResult Validate_Blueprints(ValidationData data) {
            if (data.Tag == "Blueprint") {
                int pieces = data.CurrentContext.GetValueOrElse("pieces", 0);
                if (pieces <= 0) {
                    //Due to existing data, we need to handle a special case, where the blueprints
                    //are allowed 0 pieces if they depend on a special "Unobtainium" context. 
                    //So we need to get the "finalItem.dependsOn" context as well
                    string finalItemDependsOn = data.CurrentContext.GetValueOrElse("finalItemType.dependsOn", "None");
                    string thisDependsOn = data.CurrentContext.GetValueOrElse("dependsOn", "None");
                    bool isUnobtainium = finalItemDependsOn.Contains("Unobtainium") || thisDependsOn.Contains("Unobtainium");
                    if (!isUnobtainium) {
                        return ValidationResult.Error(data, "Blueprint is missing pieces.");
                    }
                }
            }
            return ValidationResult.OK;
        }

        /// <summary>
        /// Only "Consumable" objects whose filter contains "Token" reach the product check. The
        /// cast yields null when productType is absent or not a context, and that null is passed on
        /// to IsPersistentComponent as it is.
        /// </summary>
        private static ValidationResult Validate_NoTokensForPersistentComponents(ValidationData data) {
            //Note: this fails if someone decides not to include Token in name
            if (data.Tag == "Consumable") {
                string filter = data.CurrentContext.GetValueOrElse("filter", string.Empty);
                bool isTokenConsumable = filter.Contains("Token");
                if (isTokenConsumable) {
                    Context productContext = data.CurrentContext.Exists("productType") as Context;
                    //Note: persistent components should never be able to be made from tokens
                    if (PersistentComponentController.IsPersistentComponent(productContext)) {
                        return ValidationResult.Error(data, "Tokens should never create a persistent component");
                    }
                }
            }
            return ValidationResult.OK;
        }

        private static ValidationResult Validate_References(ValidationData data) {
            return ValidationResult.OK;
        }

        private static ValidationResult Validate_DependsOnReferences(ValidationData data) {
            // The value is a comma-separated list of ids, each looked up from the root context.
            // Empty entries are dropped, so "A,,B" checks A and B. Spaces are not trimmed, so "A,
            // B" looks up " B".
            string dependsOnStr = data.CurrentContext.GetValueOrElse("dependsOn", string.Empty);
            if (!string.IsNullOrEmpty(dependsOnStr)) {
                Context rootContext = Context.Root;
                string[] allDependencies = dependsOnStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                int allDependenciesCount = allDependencies.Length;
                for (int i = 0; i < allDependenciesCount; i++) {
                    string singleDependencyId = allDependencies[i];
                    Context dependencyContext = rootContext.Exists(singleDependencyId) as Context;
                    // Returns on the first missing id, so any later missing ids in the same string
                    // go unreported for this object.
                    if (dependencyContext == null) {
                        return ValidationResult.Error(data, "Dependency does not exist: " + singleDependencyId);
                    }
                }
            }
            return ValidationResult.OK;
        }
        #endregion
        #region Validation methods
        public static void RunValidation() {
            List<Func<ValidationData, ValidationResult>> validationFunctions = new List<Func<ValidationData, ValidationResult>>();
            RegisterValidationFunctions(validationFunctions);
            int validationFuncCount = validationFunctions.Count;

            log.Info("Running data validation");
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            int errors = 0;
            // Uses Get for the objects node itself. Individual keys go through Exists so that
            // entries which are not contexts can be skipped below.
            Context objects = Context.Root.Get("objects");
            IEnumerable<string> objectKeys = objects.Keys;
            foreach (string key in objectKeys) {
                Context ctx = objects.Exists(key) as Context;
                if (ctx == null) {
                    continue;
                }
                string tag = ctx.GetValueOrElse("tag", string.Empty);
                ValidationData dataPassed = new ValidationData(ctx, key, tag);

                //Invoke all validation functions
                for (int i = 0; i < validationFuncCount; i++) {
                    // Every check receives the same dataPassed instance for this object.
                    ValidationResult validationResult = validationFunctions[i].Invoke(dataPassed);
                    if (!validationResult.Success) {
                        errors++;
                        string msg = string.Format("[VALIDATION] [ERROR] Validation failed for {0}: {1}", key, validationResult.ErrorMsg);
                        log.Error(msg);
                    }
                }
            }
            stopWatch.Stop();
            log.Info("Validation took ", stopWatch.ElapsedMilliseconds, " milliseconds");
            // The total is logged once, after all objects have been checked. Errors do not throw,
            // so a bad object never stops the run.
            if (errors > 0) {
                string msg = string.Format("[VALIDATION] [ERROR] Found {0} validation errors in gamedata, please see logs for more info.", errors);
                log.Error(msg);
            }

            // Resetting before restarting makes the second timing cover only the custom stage.
            stopWatch.Reset();
            stopWatch.Start();
            RunCustomValidation();
            stopWatch.Stop();
            log.Info("Custom Validation took ", stopWatch.ElapsedMilliseconds, " milliseconds");
        }

        private static void RunCustomValidation() {
            // An exception from the fallback check leaves this method at once and propagates out
            // of RunValidation. This differs from the per-object checks, which only log.
            RunFallbackValidation();
            RunPreviousReleaseObjectsExistValidation();
        }

        /// <summary>
        /// Every value in FALLBACK_TYPES must be a key under "objects". The first one missing
        /// throws KeyNotFoundException naming that type.
        /// </summary>
        private static void RunFallbackValidation() {
            Context objectsContext = Context.Root.Get("objects");
            foreach (string fallbackType in MetaController.FALLBACK_TYPES.Values) {
                if (objectsContext.Exists(fallbackType) == null) {
                    throw new KeyNotFoundException("Unable to find fallback data for " + fallbackType);
                }
            }
        }

        private static void RunPreviousReleaseObjectsExistValidation() {
        }
        #endregion
    }
}
