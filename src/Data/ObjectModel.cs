/*
 * Base for server-backed models that carry a key, type, name, icons and URL; each setter raises
 * PropertyChanged only when the value differs. A model built from a key starts unloaded. A model
 * built from JSON goes through IntegrateData, which calls the overridable CopyData and marks the
 * model loaded even when copying fails, setting HasErrors.
 */
using System;
using System.ComponentModel;

using Selbevio.Data.Models;

using Hyena;
using Hyena.Json;

namespace Selbevio.Data
{
	public abstract class ObjectModel : ServerModel, INotifyPropertyChanged
	{
		private const string TAG = "ObjectModel";

		private ObjectKey object_key;
		private ObjectType type;
		private string name;
		private Uri icon_uri;
		private Uri big_icon;

		private Uri base_icon_uri;

		private Uri uri;

		public ObjectModel (ObjectKey key)
		{
			ObjectKey = key;
			// The type is derived from the runtime subclass, so each subclass reports its own
			// ObjectType.
			Type = ObjectType.FromRealType(GetType());
			IsLoaded = false;
			IsLoading = false;
		}

		public ObjectModel (JsonObject data)
		{
			// A malformed object sets HasErrors instead of throwing from the constructor.
			IntegrateData (data);
		}

		#region INotifyPropertyChanged

		[SelbevioField("key")]
		public ObjectKey ObjectKey
		{
			get { return object_key; }
			set
			{
				if (value != object_key)
				{
					object_key = value;
					NotifyPropertyChanged("ObjectKey");
				}
			}
		}

		[SelbevioField("type")]
		public ObjectType Type
		{
			get { return type; }
			set
			{
				if (value != type)
				{
					type = value;
					NotifyPropertyChanged("Type");
				}
			}
		}

		[SelbevioField("name")]
		public virtual string Name
		{
			get { return name; }
			set
			{
				if (value != name)
				{
					name = value;
					NotifyPropertyChanged("Name");
				}
			}
		}

		[SelbevioField("icon")]
		public Uri IconUri
		{
			get { return icon_uri; }
			set
			{
				if(value != icon_uri) {
					icon_uri = value;
					NotifyPropertyChanged("IconUri");
				}
			}
		}

		[SelbevioField("bigIcon", IsDetailed=true)]
		public Uri BigIcon
		{
			get { return big_icon; }
			set
			{
				if (value != big_icon)
				{
					big_icon = value;
					NotifyPropertyChanged("BigIcon");
				}
			}
		}

		[SelbevioField("baseIcon")]
		public Uri BaseIconUri
		{
			get { return base_icon_uri; }
			set
			{
				if(value != base_icon_uri) {
					base_icon_uri = value;
					NotifyPropertyChanged("BaseIconUri");
				}
			}
		}

		[SelbevioField("url")]
		public Uri Uri
		{
			get { return uri; }
			set
			{
				if (value != uri)
				{
					uri = value;
					NotifyPropertyChanged("Uri");
				}
			}
		}

		public TypedObjectKey TypedObjectKey
		{
			get { return new TypedObjectKey() { Type = Type, Key = ObjectKey }; }
		}

		/// <summary>
		/// Defaults to the model's own key; subclasses may override it.
		/// </summary>
		[SelbevioSerializable("RootObjectKey")]
		public virtual ObjectKey RootObjectKey {
			get {
				return ObjectKey;
			}
		}
		#endregion

		/// <summary>
		/// key and type are required. url and the icons keep their current values when absent from
		/// the data, so a partial update does not clear them. Name and BigIcon are not copied here.
		/// </summary>
		protected virtual void CopyData(JsonObject data)
		{
			if (data == null || !data.ContainsKey("key") || !data.ContainsKey("type"))
				throw new Exception ("ObjectModel must have key and type");

			ObjectKey = data.GetKey ("key");
			Type = (ObjectType)(string)data ["type"];

			Uri = data.GetUri("url") ?? Uri;
			BaseIconUri = data.GetUri ("baseIcon", true) ?? BaseIconUri;
			IconUri = data.GetUri ("icon", true) ?? IconUri;
		}

		public virtual void IntegrateData(JsonObject data)
		{
			// IsLoaded is false while copying and set to true afterwards, even if CopyData threw.
			IsLoaded = false;
			try
			{
				CopyData(data);
			}
			catch (Exception e)
			{
				Log.Error(TAG, "Unable to integrate model data." + e);
				HasErrors = true;
			}
			IsLoaded = true;
		}

		public override string ToString()
		{
			return ObjectKey;
		}

		/// <summary>
		/// A null model converts to a null key instead of throwing.
		/// </summary>
		public static implicit operator ObjectKey(ObjectModel model)
		{
			return model == null ? (ObjectKey)(string)null : model.ObjectKey;
		}

	}
}
