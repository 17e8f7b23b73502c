/*
 * Compares two objects of the same runtime type property by property and returns one record per
 * public property, each built by a caller-supplied factory. Each value is turned into a normalized
 * string first, so equality is textual. Either object may be null, but not both.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Rhetos.ElasticSearch
{
    internal static class IndexDiff
    {
        private static string GetComparableValue(this PropertyInfo propertyInfo, object obj)
        {
            object value = propertyInfo.GetValue(obj);
            // A null property becomes an empty string, while a missing object leaves its side
            // null, so a missing object never equals an object whose properties are null.
            if (value == null)
                return string.Empty;

            // G29 drops trailing zeros, so 1.500m and 1.5m both give "1.5" and differ only in
            // scale.
            if (value is decimal decimalValue)
                return decimalValue.ToString("G29");

            // Lowercasing makes text that differs only by letter case compare equal.
            return value.ToString().ToLower();
        }

        public static List<IComparedValue> GetDifferences(object databaseObject, object elasticObject, Func<IComparedValue> createComparedValue)
        {
            if (elasticObject == null && databaseObject == null)
                throw new ArgumentException("Parameters a and b are null.");
            if (elasticObject != null && databaseObject != null && databaseObject.GetType() != elasticObject.GetType())
                throw new ArgumentException("Parameters a and b are not of same type.");

            // The property list comes from whichever object is non-null.
            PropertyInfo[] comparedProperties = databaseObject?.GetType().GetProperties() ?? elasticObject.GetType().GetProperties();
            List<IComparedValue> comparedValues = new List<IComparedValue>();

            foreach (PropertyInfo propertyInfo in comparedProperties)
            {
                string elasticValue = null, databaseValue = null;
                if (databaseObject != null) databaseValue = GetComparableValue(propertyInfo, databaseObject);
                if (elasticObject != null) elasticValue = GetComparableValue(propertyInfo, elasticObject);

                var compare = createComparedValue();
                compare.PropertyName = propertyInfo.Name;
                compare.DatabaseValue = databaseValue;
                compare.ElasticValue = elasticValue;
                // When one object is null, every record is unequal, because null never equals any
                // string.
                compare.AreEqual = databaseValue == elasticValue;

                comparedValues.Add(compare);
            }

            return comparedValues;
        }
    }
}
