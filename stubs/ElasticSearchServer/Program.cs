// Stand-in for an Elasticsearch 7 node, written from what the NEST 7.17.5 client sends; it is not Elasticsearch.
using System;
using System.Threading;
using ElasticSearchServer;

using var node = new ElasticSearchNode(args.Length > 0 ? int.Parse(args[0]) : 9200);
Console.WriteLine("Listening on " + node.Url);
Thread.Sleep(Timeout.Infinite);
