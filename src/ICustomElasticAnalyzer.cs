/*
 * Contract for a named custom Elastic analyzer, supplying its NEST analyzer and tokenizer
 * builders.
 */
using Nest;

namespace Rhetos.ElasticSearch
{
	public interface ICustomElasticAnalyzer
	{
		string Name { get; }
		System.Func<CustomAnalyzerDescriptor, ICustomAnalyzer> Analyzer { get; }
		System.Func<TokenizersDescriptor, TokenizersDescriptor> Tokenizer { get; }
	}
}
