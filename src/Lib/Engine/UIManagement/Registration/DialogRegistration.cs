using System;
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;

namespace Lib.Engine.UIManagement.Registration
{
	/// <summary>
	/// Stores registrations of dialogs whose properties must be loaded and initialized before opening.
	/// This system is responsible for the following:
	/// 
	/// 1) Defines the interface between a dialog prefab and the properties required to initialize the dialog.
	/// 2) Defines the interface between a dialog type and initialization properties that can be used to open and initialize the dialog.
	/// 3) Caches property types so dialog and property lookups can be made quickly at runtime.
	/// 
	/// The dialog system requires this information to use type-based dialog creation. This type system is an alternative to prefab-based
	/// dialog creation, which bypasses property loading in favor of exported inspector properties. The considerations for whether dialogs
	/// can use type-based creation are explained in IPropertyInitialisableDialog.cs.
	/// 
	/// To integrate a dialog and its properties into the type system, consider the following:
	/// 
	/// 1) Implement IPropertyInitialisableDialog<PropType> where <PropType> is the properties structure that will be used to initialize
	/// the dialog. At runtime when the dialog is instantiated, it will call InitDialog() on loading.
	/// 
	/// 2) Create a dialog properties structure that inherits from DialogInitProperties. These properties will be used to initialize the
	/// dialog on opening.
	/// 
	/// 3) Register the properties structure and dialog type in RegisterDialogProperties].
	/// 
	/// 4) Optionally, create a wrapper method around TaldevexGUI.DialogController.OpenDialogWithProperties() and use this instead. This wrapper
	/// method can be used to open the dialog without requiring the programmer to do any prefab resolution, which is once again done in
	/// step #3. This method can also be used to alter default properties if necessary. For example, see TaldevexUIManager.OpenSpinResultDialog().
	/// </summary>
	public sealed class DialogRegistration : SyviTia
	{
		static Logger log = Log.GetLoggerForClass( typeof( DialogRegistration ) );
		List<RegisteredLoader> mRegisteredLoaders				= new List<RegisteredLoader>();
		/// <summary>
		/// Exact-type cache keyed by property type. Dictionary.Add throws if the same property type
		/// is registered twice.
		/// </summary>
		Dictionary<Type,DialogPropertyLoader> mRegisteredTypes	= new Dictionary<Type, DialogPropertyLoader>();

		public DialogRegistration()
		{
		}

		/// <summary>
		/// Registers types and creates a loader.
		/// </summary>
		public void Register<DiagType,PropType>( string prefab, string tag, int priorityQueue, int subPriority ) 
			where DiagType : IPropertyInitialisableDialog<PropType> 
			where PropType : DialogInitProperties
		{
			// Each registration has one loader, shared by both the exact-type cache and the
			// ordered list used for subclass lookup.
			DialogPropertyLoaderImpl<DiagType,PropType> loader	= new DialogPropertyLoaderImpl<DiagType,PropType>
				( prefab, tag, priorityQueue, subPriority );
				
			mRegisteredTypes.Add( typeof( PropType ), loader );
			mRegisteredLoaders.Add( new RegisteredLoader() { PropertyType = typeof( PropType ), DialogType = typeof( DiagType ), Loader = loader } );
		}

		/// <summary>
		/// properties must not be null, because its runtime type is read here. That type may be a
		/// subclass of a registered property type.
		/// </summary>
		public DialogPropertyLoader GetLoader( DialogInitProperties properties )
		{
			return GetLoaderInternal( properties.GetType() );
		}

		public DialogPropertyLoader GetLoader<T>() where T : DialogInitProperties
		{
			return GetLoaderInternal( typeof( T ) );
		}

		DialogPropertyLoader GetLoaderInternal( Type propertyType )
		{
			// get the first match from our cache
			DialogPropertyLoader loader	= null;
			// An exact property type match comes from the dictionary. Otherwise the first
			// registered base type, in registration order, that the type can be assigned to is
			// used. Returns null if nothing matches.
			if( mRegisteredTypes.TryGetValue( propertyType, out loader ) == true )
				return loader;
			
			// fallback to slow linear search
			int count	= mRegisteredLoaders.Count;
			for( int i = 0; i < count; ++i )
				if( mRegisteredLoaders[i].PropertyType.IsAssignableFrom( propertyType ) == true )
					return mRegisteredLoaders[i].Loader;

			// no match
			return null;
		}

		public abstract class DialogPropertyLoader
		{
			public DialogPropertyLoader( string prefab, string tag, int priorityQueue, int subPriority )
			{
				Prefab			= prefab;
				Tag				= tag;
				PriorityQueue	= priorityQueue;
				SubPriority		= subPriority;
			}
	
			protected abstract void OnDialogLoaded( UnityEngine.GameObject go, string prefab, DialogInitProperties properties );

			public string Prefab { get; private set; }
			public string Tag { get; private set; }
			public int PriorityQueue { get; private set; }
			public int SubPriority { get; private set; }

			/// <summary>
			/// Binds the prefab name and properties now, so the callback only needs the loaded
			/// GameObject when loading finishes.
			/// </summary>
			public Call<UnityEngine.GameObject> GetLoadCallback( string prefab, DialogInitProperties properties )
			{
				return Call<UnityEngine.GameObject>.Make( OnDialogLoaded, prefab, properties );
			}
		}

		private sealed class DialogPropertyLoaderImpl<DiagType,PropType> : DialogPropertyLoader
			where DiagType : IPropertyInitialisableDialog<PropType>
			where PropType : DialogInitProperties
		{
			public DialogPropertyLoaderImpl( string prefab, string tag, int priorityQueue, int subPriority ) : base( prefab, tag, priorityQueue, subPriority )
			{
			}

			protected override void OnDialogLoaded( UnityEngine.GameObject go, string prefab, DialogInitProperties properties )
			{
				// set up properties
				DiagType dialog	= go.GetComponent<DiagType>();
				// The component must also be a DialogController. If it is missing or not a
				// controller, loading is logged and abandoned, and the dialog is neither
				// initialised nor closed.
				DialogController controller = dialog as DialogController;

				if( controller == null )
				{
					log.Remote( "ERROR.DialogRegistration.OnDialogLoaded", "Unable to find dialog controller of type ", typeof( DiagType ).Name, " on prefab: ", prefab );
					return;
				}

				// The properties decide whether loading continues. If they refuse, the freshly
				// loaded dialog is closed without being initialised. InitDialog runs before
				// OnDialogLoaded so the dialog is configured before loading continues.
				if( properties.PrefabReadyShouldContinueLoad() == true )
				{
					// This cast holds when the loader was chosen by GetLoader, because the
					// properties' type is then PropType or derives from it.
					dialog.InitDialog( (PropType)properties );
	
					// continue prefab loading process
					properties.OnDialogLoaded( controller );
				}
				else if (controller != null)
				{
					controller.Close();
				}
			}
		}

		private struct RegisteredLoader
		{
			internal Type PropertyType;
			internal Type DialogType;
			internal DialogPropertyLoader Loader;
		}
	}
}
