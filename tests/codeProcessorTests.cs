/*
 * Exercises codeProcessor against the library.xsd schema in the working folder: running Main end
 * to end, generating Visual Basic and C# code, switching between lists and arrays, exporting one
 * chosen element with the types it uses, and listing an element's descendants. Each run writes
 * into its own fresh temporary folder, so files from earlier tests cannot satisfy later
 * assertions.
 */
using System;
using System.CodeDom;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using Xunit;

namespace XMLtoClass.Tests
{
    /// <summary>
    /// The settings of codeProcessor are static, so every test is in this one class, whose tests
    /// xunit runs one after another, and each test starts from the program's defaults.
    /// </summary>
    public class codeProcessorTests
    {
        /// <summary>
        /// xunit builds a new instance for every test, so this reset runs before each one; the keys
        /// are copied first so the loop does not write into the collection it enumerates.
        /// </summary>
        public codeProcessorTests()
        {
            foreach (var key in codeProcessor.languages.Keys.ToList())
                codeProcessor.languages[key] = false;
            codeProcessor.AuthorCodeDom = true;
            codeProcessor.ChangeArrayWithLits = true;
        }

        static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        // Process and saveResultToFile as Program.Main joins them; returns the code written.
        static string Generate(string language)
        {
            // After the constructor's reset this is the only language flag set.
            codeProcessor.languages[language] = true;
            var folder = NewFolder();
            Assert.True(codeProcessor.saveResultToFile(folder, "library.xsd", codeProcessor.Process("library.xsd", "Biz", false, null)));
            // The file name is the schema's with its extension replaced by the lower-cased
            // language, so VB gives library.vb.
            return File.ReadAllText(Path.Combine(folder, "library." + language.ToLower()));
        }

        static string[] ChosenTypes(string elementName)
        {
            // With chooseElement true, the names of the declared types in the returned namespace
            // are collected in their order.
            return codeProcessor.Process("library.xsd", "Biz", true, elementName).Types.Cast<CodeTypeDeclaration>().Select(type => type.Name).ToArray();
        }

        [Fact]
        public void MainWritesTheClassesOrFails()
        {
            // With no arguments fewer than four remain, so usage is printed and 1 returned.
            Assert.Equal(1, Program.Main(new string[0]));
            var folder = NewFolder();
            Assert.Equal(1, Program.Main(new[] { "library.xsd", "Biz", "JS", folder }));
            Assert.Empty(Directory.GetFiles(folder));
            // JS stays on, but CS has a provider and decides; another reader may hold the schema open.
            using (new FileStream("library.xsd", FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.Equal(0, Program.Main(new[] { "library.xsd", "Biz", "CS", folder }));
            var code = File.ReadAllText(Path.Combine(folder, "library.cs"));
            Assert.Contains("public partial class Library", code);
            Assert.Contains("public partial class Book", code);
            // A schema file name without an extension gets the language's.
            var plain = NewFolder();
            // Copied without an extension; ChangeExtension then adds .cs, so the output lands in
            // library.cs beside it.
            File.Copy("library.xsd", Path.Combine(plain, "library"));
            Assert.Equal(0, Program.Main(new[] { Path.Combine(plain, "library"), "Biz", "CS", plain }));
            Assert.True(File.Exists(Path.Combine(plain, "library.cs")));
        }

        [Fact]
        public void VisualBasicHasListsConstructorAndDocumentation()
        {
            var code = Generate("VB");
            Assert.Contains("Private authorField As List(Of String)", code);
            // The constructor creates the list and the cover before assigning the default values,
            // in this order.
            Assert.Matches(@"Public Sub New\(\)\s+MyBase.New\s+authorField = New List\(Of String\)\(\)\s+coverField = New Cover\(\)\s+pages = 100\s+shelfmark = ""A 1""\s+cover = Cover.soft\s+End Sub", code);
            Assert.Contains("'''<summary>A book with its authors.</summary>", code);
            Assert.Contains("'''<summary>Number of pages.</summary>", code);
            Assert.Contains("'''<summary>A library with its shelves.</summary>", code);
        }

        [Fact]
        public void ConstructorCreatesListsOnceAndArraysNever()
        {
            // With lists off the field stays an array and no constructor call on an array type
            // appears.
            codeProcessor.ChangeArrayWithLits = false;
            var arrays = Generate("CS");
            Assert.Contains("private Book[] bookField;", arrays);
            Assert.DoesNotContain("[]()", arrays);
            codeProcessor.ChangeArrayWithLits = true;
            // With lists on, the list is created exactly once in the whole file.
            Assert.Single(Regex.Matches(Generate("CS"), Regex.Escape("bookField = new List<Book>();")).Cast<Match>());
        }

        [Fact]
        public void ChooseElementExportsTheChosenNameAndWhatItUses()
        {
            // A chosen element yields its own type plus the types it refers to, in order; a name
            // not in the schema yields no types.
            Assert.Equal(new[] { "Book", "Cover" }, ChosenTypes("Book"));
            Assert.Equal(new[] { "Section" }, ChosenTypes("Section"));
            Assert.Equal(new[] { "Library", "Book", "Cover", "ItemChoiceType", "LibraryAddress", "LibrarySection" }, ChosenTypes("Library"));
            Assert.Empty(ChosenTypes("Nowhere"));
        }

        [Fact]
        public void GetElementsListsChildrenThroughSequenceAndChoice()
        {
            var schemas = new XmlSchemaSet();
            schemas.Add(null, "library.xsd");
            schemas.Compile();
            // Assert.Equal compares the sequences, so the names must come in this order, children
            // of sequence and choice groups included.
            Assert.Equal(new[] { "Library", "Shelf", "Address", "Section", "Book", "Author", "Street", "Room", "Floor" },
                codeProcessor.getElements(schemas.GlobalElements[new XmlQualifiedName("Library")]));
        }
    }
}
