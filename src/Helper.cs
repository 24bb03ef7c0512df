using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;

namespace PersistenceFramework
{
    internal static class Helper
    {
        /// <summary>
        /// Keyed by full type name plus property name. A property that does not exist is cached as
        /// null too. Concurrent, as callers on several threads may look up the same key at once.
        /// </summary>
        private static readonly ConcurrentDictionary<string, PropertyInfo> PropertyInfoMap = new ConcurrentDictionary<string, PropertyInfo>();

        /// <summary>
        /// Only positive results map to true; zero and negatives give false.
        /// </summary>
        public static bool IntResultToBool(this int result)
        {
            if (result > 0)
                return true;
            else
                return false;
        }
        
        public static int BoolResultToInt(bool result)
        {
            if (result)
                return 1;
            else
                return 0;            
        }
        
        /// <summary>
        /// Get property by reflection from an object given the property name
        /// </summary>
        public static object GetPropValue(object src, string propName)
        {
            // e.g. "PersistenceFramework.LogDto,UserId". A missing property yields null instead of
            // throwing.
            var key = src.GetType().FullName + "," + propName;
            if (!PropertyInfoMap.TryGetValue(key, out var info))
            {
                info = src.GetType().GetProperty(propName);
                PropertyInfoMap.TryAdd(key, info);
            }

            return info?.GetValue(src, null);
        }

        /// <summary>
        /// Set property by reflection from an object given the property name and value
        /// </summary>
        public static bool SetPropValue(object src, string propName, object value)
        {
            var key = src.GetType().FullName + "," + propName;
            if (!PropertyInfoMap.TryGetValue(key, out var info))  
            {
                info = src.GetType().GetProperty(propName);
                PropertyInfoMap.TryAdd(key, info);
            }

            // False only for a missing property; SetValue can still throw on a wrong value type or
            // read-only property.
            if (info == null) return false;
            info.SetValue(src, value);
            return true;
        }

        /// <summary>
        /// Get the property attribute name from the [JsonProperty...] attribute given an object property reference
        /// </summary>
        public static string GetPropertyAttribute<TType>(Expression<Func<TType, object>> property)
        {
            // A value-type property is boxed, so its member access sits inside a Convert node.
            var expression = property.Body as MemberExpression ?? (property.Body as UnaryExpression)?.Operand as MemberExpression;
            
            if (expression == null)
                throw new ArgumentException("Expression must be a property");

            // The member must carry [JsonProperty]; otherwise the attribute is null and reading
            // PropertyName throws.
            return expression.Member.GetCustomAttribute<JsonPropertyAttribute>().PropertyName;
        }        
    }
}
