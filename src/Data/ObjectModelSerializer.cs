/*
 * Writes an ObjectModel as a BSON document with three top-level elements, type, key and data, and
 * reads such a document back into a model instance. Serialize sets the inherited Writer for one
 * call and clears it afterwards, so calls on one instance should not overlap.
 * ObjectModelReflection decides which properties go into data and which stored field names map
 * back to properties. On reading, type and key must come before data, because the model object is
 * created and filled when data is reached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Hyena;
using Hyena.Json.Bson;

using Selbevio.Net;
using Selbevio.Data.Models;

namespace Selbevio.Data {
	public class ObjectModelSerializer : SelbevioBsonSerializer {
		/// <summary>
		/// Yields field-name/value pairs for the object's reflected properties. It drops nulls and
		/// value-type values equal to their type's default, such as an int 0 or a false bool, so
		/// only non-default data is written. Enumeration is lazy, so the property getters run while
		/// the document is being written.
		/// </summary>
		private static IEnumerable<DictionaryEntry> EvaluatePropertiesForObject (object selbevioObject)
		{
			return from prop in ObjectModelReflection.GetPropertiesForType (selbevioObject.GetType ()).Values
				select new { prop, value = prop.Property.GetValue (selbevioObject, null) } into a
				where a.value != null
				select new { a.prop, value_type = a.value.GetType (), a.value } into a
				where !a.value_type.IsValueType || !Activator.CreateInstance (a.value_type).Equals (a.value)
				select new DictionaryEntry (a.prop.FieldName, a.value);
		}

		public void Serialize (ObjectModel selbevioObject, string path)
		{
			using (BinaryWriter writer = new BinaryWriter (File.Open (path, FileMode.Create, FileAccess.ReadWrite))) {
				Serialize (selbevioObject, writer);
			}
		}

		public void Serialize (ObjectModel selbevioObject, BinaryWriter writer)
		{
			Writer = writer;

			// The field list fixes the output order as type, key, data; Deserialize depends on
			// that order because it rejects a data element that arrives before both type and key.
			WriteDocument (null, new string [] { "type", "key", "data" }, delegate (object field) {
				switch ((string)field) {
				case "type":
					return new DictionaryEntry (field, selbevioObject.Type);
				case "key":
					return new DictionaryEntry (field, selbevioObject.ObjectKey);
				case "data":
					return new DictionaryEntry (field, EvaluatePropertiesForObject (selbevioObject));
				}

				throw new Exception ("Should not be reached");
			});

			Writer = null;
		}

		public ObjectModel Deserialize (string path)
		{
			return Deserialize (path, true);
		}

		public ObjectModel Deserialize (BinaryReader reader)
		{
			return Deserialize (reader, true);
		}

		public ObjectModel Deserialize (string path, bool useModelFactoryCache)
		{
			ObjectModel obj;
			using (BinaryReader reader = new BinaryReader (File.OpenRead (path))) {
				obj = Deserialize (reader, useModelFactoryCache);
			}
			return obj;
		}

		public ObjectModel Deserialize (BinaryReader reader, bool useModelFactoryCache)
		{
			var type = ObjectType.Empty;
			var key = ObjectKey.Empty;

			foreach (BsonElement element in base.Deserialize (reader)) {
				switch (element.Name) {
				case "type":
					type = (ObjectType)element.Value;
					break;
				case "key":
					key = (ObjectKey)element.Value;
					break;
				case "data":
					// A type or key still equal to Empty here means its element was missing or
					// came after data.
					if (type == ObjectType.Empty || (string)key == (string)ObjectKey.Empty) {
						throw new IOException ("ObjectModel serialization out of order; did not receive key or type elements before data");
					}
					var properties_for_type = ObjectModelReflection.GetPropertiesForType (type.RealType);
					// With the cache, the instance comes from ModelFactory.GetInstance for this
					// type and key; without it, a fresh object is built through a constructor that
					// takes the key.
					var model_object = !useModelFactoryCache ? (ObjectModel)Activator.CreateInstance (type.RealType, key) : ModelFactory.GetInstance<ObjectModel> (type, key, null);
					foreach (var item in (IEnumerable<BsonElement>)element.Value) {
						ObjectModelReflectionProperty omr_property;
						// Stored fields with no matching property on the type are skipped, so
						// extra fields do not fail the load.
						if (!properties_for_type.TryGetValue (item.Name, out omr_property)) {
							continue;
						}
						object value = item.Value;
						// An array property stored as a nested element list is rebuilt into a
						// typed array; every other value is assigned as read.
						if (value is IEnumerable<BsonElement> && omr_property.Property.PropertyType.IsArray && omr_property.Property.PropertyType.HasElementType) {
							value = DeserializeToArray (omr_property.Property.PropertyType.GetElementType (), (IEnumerable<BsonElement>)value);
						}
						omr_property.Property.SetValue (model_object, value, null);
					}
					// Returns as soon as data is processed, so any elements after it are not read.
					model_object.IsLoaded = true;
					return model_object;
				}
			}

			// Reached when the document ends without a data element.
			throw new IOException ("ObjectModel serialization invalid, missing top-level elements");
		}

		/// <summary>
		/// Copies element values in order into a new array of the given element type;
		/// Array.SetValue throws if a value cannot be stored as that type.
		/// </summary>
		object DeserializeToArray (Type type, IEnumerable<BsonElement> elements)
		{
			var enumerable = new List<BsonElement> (elements);
			Array array = Array.CreateInstance (type, enumerable.Count);
			for (int i = 0; i < array.Length; i++) {
				array.SetValue (enumerable[i].Value, i);
			}
			return array;
		}
	}
}
