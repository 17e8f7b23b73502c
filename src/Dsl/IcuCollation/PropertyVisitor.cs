using Nest;

namespace Rhetos.ElasticSearch.Dsl.IcuCollation
{
	/// <summary>
	/// Maps a string property marked [Nest.Keyword] as an icu_collation_keyword field, so that it sorts by
	/// ICU collation. Every other property is mapped as NEST infers it.
	/// </summary>
	public class PropertyVisitor : NoopPropertyVisitor
	{
		public override IProperty Visit(System.Reflection.PropertyInfo propertyInfo, ElasticsearchPropertyAttributeBase attribute)
		{
			if (propertyInfo.PropertyType != typeof(string) || attribute is not KeywordAttribute)
				return null;

			// NEST has no class for this field type, so a keyword property gets its type name.
			IProperty property = new KeywordProperty();
			property.Type = "icu_collation_keyword";
			return property;
		}
	}
}
