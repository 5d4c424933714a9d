/*
 * Reflection helpers that find the serializable properties of data model types and cache them per
 * type. ReadPropertiesForType selects public read-write properties carrying a
 * SelbevioSerializableAttribute and wraps each one in an ObjectModelReflectionProperty. Two caches
 * index that result, one by .NET property name and one by serialized field name, and each cache is
 * guarded by a lock on its own dictionary. The field-name helpers filter the field-name cache down
 * to server fields, optionally only detailed ones, for one type or across all listed model types.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;

using Vernacular;

namespace Selbevio.Data
{
    public static class ObjectModelReflection
    {
        /// <summary>
        /// These are the model types that GetAllDetailedSelbevioFields scans.
        /// </summary>
        static Type [] object_model_types = {
            typeof (Album),
            typeof (AlbumFromCollection),
            typeof (Artist),
            typeof (ArtistFromCollection),
            typeof (ObjectModel),
            typeof (Playlist),
            typeof (Radio),
            typeof (Source),
            typeof (Track),
            typeof (User)
        };

        static Type [] top_level_object_model_types = {
            typeof (Track),
            typeof (Album),
            typeof (Artist),
            typeof (Playlist),
            typeof (Radio),
            typeof (User),
        };

        public static IEnumerable<Type> TopLevelObjectModelTypes {
            // The Select wrapper keeps callers from casting the result back to the array and
            // changing it.
            get { return top_level_object_model_types.Select (type => type); }
        }

        public static IEnumerable<Type> ObjectModelTypes {
            get { return object_model_types.Select (type => type); }
        }

        static Dictionary<Type, Dictionary<string, ObjectModelReflectionProperty>> cached_properties_by_dotnet_name =
            new Dictionary<Type, Dictionary<string, ObjectModelReflectionProperty>> ();

        public static Dictionary<string, ObjectModelReflectionProperty> GetDotNetNamedPropertiesForType (Type type)
        {
            lock (cached_properties_by_dotnet_name) {
                Dictionary<string, ObjectModelReflectionProperty> props;
                // Built once per type, after which every caller gets the same shared dictionary
                // instance.
                if (!cached_properties_by_dotnet_name.TryGetValue (type, out props)) {
                    props = new Dictionary<string, ObjectModelReflectionProperty> ();
                    foreach (var prop in ReadPropertiesForType (type, BindingFlags.Public | BindingFlags.Instance)) {
                        props.Add (prop.Property.Name, prop);
                    }
                    cached_properties_by_dotnet_name.Add (type, props);
                }
                return props;
            }
        }

        static IEnumerable<ObjectModelReflectionProperty> ReadPropertiesForType (Type type, BindingFlags bindingFlags)
        {
            // A property qualifies only if it has both a getter and a setter and at least one
            // serializable attribute. When several attributes are present, the first one returned
            // is used.
            return type.GetProperties (bindingFlags)
                .Select (prop => new { prop = prop, attrs = prop.GetCustomAttributes (typeof (SelbevioSerializableAttribute), false) })
                .Where (a => a.prop.CanRead && a.prop.CanWrite && a.attrs.Length > 0)
                .Select (a => new ObjectModelReflectionProperty ((SelbevioSerializableAttribute)a.attrs [0], a.prop));
        }

        public static IEnumerable<ObjectModelReflectionProperty> GetDeclaredOnlyPropertiesForType (Type type)
        {
            // Limited to properties declared on the type itself, and unlike the other lookups this
            // result is not cached.
            return ReadPropertiesForType (type, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
        }

        static Dictionary<Type, Dictionary<string, ObjectModelReflectionProperty>> cached_properties =
            new Dictionary<Type, Dictionary<string, ObjectModelReflectionProperty>> ();

        public static Dictionary<string, ObjectModelReflectionProperty> GetPropertiesForType (Type type)
        {
            lock (cached_properties) {
                Dictionary<string, ObjectModelReflectionProperty> props;
                if (!cached_properties.TryGetValue (type, out props)) {
                    props = new Dictionary<string, ObjectModelReflectionProperty> ();
                    foreach (var prop in ReadPropertiesForType (type, BindingFlags.Public | BindingFlags.Instance)) {
                        // If two properties map to the same field name, Add throws. The cache
                        // entry is added only after the loop, so the type stays uncached and every
                        // later call throws again.
                        props.Add (prop.FieldName, prop);
                    }
                    cached_properties.Add (type, props);
                }
                return props;
            }
        }

        public static IEnumerable<string> GetSelbevioFieldNamesForType (Type type, bool detailedOnly = false)
        {
            // Equivalent to IsServerField && (!detailedOnly || IsDetailed). With detailedOnly
            // false every server field is returned; with true, only the detailed ones.
            return GetPropertiesForType (type).Values.Where (prop => prop.IsServerField && ((detailedOnly && prop.IsDetailed) || !detailedOnly)).Select (prop => prop.FieldName);
        }

        public static IEnumerable<string> GetAllDetailedSelbevioFields ()
        {
            // Distinct collapses a field name that appears on several types, such as a base-class
            // property reported for each derived type.
            return object_model_types
                .SelectMany (type => GetPropertiesForType (type).Values, (type, prop) => new { type = type, prop = prop })
                .Where (a => a.prop.IsServerField && a.prop.IsDetailed)
                .Select (a => a.prop.FieldName).Distinct ();
        }
    }

    public class ObjectModelReflectionProperty
    {
        public ObjectModelReflectionProperty (SelbevioSerializableAttribute source, PropertyInfo property)
        {
            Property = property;
            FieldName = source.FieldName;

            // Only the derived field attribute marks a server field. A plain serializable
            // attribute leaves IsServerField and IsDetailed false, so such a property is
            // serialized but skipped by the field-name queries.
            SelbevioFieldAttribute field_attr = source as SelbevioFieldAttribute;
            if (field_attr != null) {
                IsDetailed = field_attr.IsDetailed;
                IsServerField = true;
            }
        }

        public PropertyInfo Property { get; private set; }
        public string FieldName { get; private set; }
        public bool IsDetailed { get; private set; }
        public bool IsServerField { get; private set; }
    }
}
