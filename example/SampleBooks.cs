/*
 * Inserts four Demo.BookIndex rows and one queue row for each book, and keeps the author and tag
 * IDs that the searches filter by.
 */
using Rhetos.Dom.DefaultConcepts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Example
{
    /// <summary>
    /// The example's rows: four books of two authors with three tags, each book queued for indexing, the
    /// later books later.
    /// </summary>
    public class SampleBooks
    {
        /// <summary>
        /// Fresh GUIDs used only as AuthorID values; no Author rows are inserted.
        /// </summary>
        public readonly Guid Tolkien = Guid.NewGuid(), Austen = Guid.NewGuid();
        /// <summary>
        /// A book's Tags value is these GUIDs joined by spaces; for example, The Hobbit gets
        /// "{Classic} {Fantasy}".
        /// </summary>
        public readonly Guid Classic = Guid.NewGuid(), Fantasy = Guid.NewGuid(), Romance = Guid.NewGuid();
        public readonly List<IEntity> Books;

        public SampleBooks(DemoApplication app)
        {
            Books = app.Insert("Demo.BookIndex",
                new { ID = Guid.NewGuid(), Title = "The Hobbit", Name = "hobbit", Code = "TH-12/3", AuthorID = Tolkien, Tags = $"{Classic} {Fantasy}", Pages = 310, Published = new DateTime(1937, 9, 21) },
                new { ID = Guid.NewGuid(), Title = "The Lord of the Rings", Name = "Lord", Code = "LR-12/4", AuthorID = Tolkien, Tags = $"{Fantasy}", Pages = 1178, Published = new DateTime(1954, 7, 29) },
                new { ID = Guid.NewGuid(), Title = "Emma", Name = "Emma", Code = "EM-7", AuthorID = Austen, Tags = $"{Classic} {Romance}", Pages = 474, Published = new DateTime(1815, 12, 23) },
                new { ID = Guid.NewGuid(), Title = "Persuasion", Name = "Persuasion", Code = "PE-8", AuthorID = Austen, Tags = $"{Romance} {Classic}", Pages = 249, Published = new DateTime(1817, 12, 20) });
            // Timestamp is now plus i minutes, so The Hobbit is queued at now and Persuasion at
            // now plus 3 minutes.
            app.Insert("Demo.BookIndexElasticQueue", Books.Select((book, i) => (object)new { ID = Guid.NewGuid(), ItemID = book.ID, Timestamp = DateTime.Now.AddMinutes(i) }).ToArray());
        }
    }
}
