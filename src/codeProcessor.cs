/*
 * Turns an XSD file into a CodeDom namespace of classes and then writes that namespace out as
 * source code. Process reads and compiles the schema, then exports classes for every named type
 * and top-level element, or, in chooseElement mode, only for those whose name matches. It then
 * copies xs:documentation text into doc comments and, while AuthorCodeDom is set, swaps array
 * members for List<T> and adds a public constructor that creates reference-typed fields and
 * assigns attribute defaults. The static flags and the languages dictionary are set by the caller
 * before Process and saveResultToFile run: the first reads the flags, the second picks its code
 * provider from languages. getElements flattens an element's nested child names recursively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.CodeDom;
using System.Xml.Schema;
using System.Xml;
using System.Collections;


namespace XMLtoClass
{
    /// <summary>
    /// Class used to convert xml schema file to class in different language
    /// plus modifying code generated using CodeDom:
    ///     1- setting proper name space (bussiness entities)
    ///     2- converting all array definition to list
    ///     3- adding constructor and fill array fields with initial list elements
    ///     4- add documentation
    /// </summary>
    public static class codeProcessor
    {
        /// <summary>
        /// When true, Process runs its last pass, which rewrites array members and replaces the
        /// generated constructors with its own.
        /// </summary>
        public static bool AuthorCodeDom = true;
        /// <summary>
        /// When true, array-typed fields and properties become List&lt;T&gt; in that last pass, and
        /// each such field is created in the new constructor; when false, arrays stay arrays and
        /// are not created.
        /// </summary>
        public static bool ChangeArrayWithLits = true;
        /// <summary>
        /// Language flags, all false at start, read by saveResultToFile and getLanguages; only the
        /// VB and CS keys map to a code provider when saving.
        /// </summary>
        public static Dictionary<string, bool> languages = new Dictionary<string, bool> { 
            { "VB", false },
            { "CS", false }, 
            { "VJS", false }, 
            { "JS", false }, 
            { "CPP", false }
        };

        /// <summary>
        /// Convert xsd file to classes
        /// </summary>
        /// <param name="xsdFile">path for xsd file</param>
        /// <param name="targetNamespace">desired namespace for generated code</param>
        /// <param name="chooseElement">choose an exact element in file to convert it to class</param>
        /// <param name="elementName">the name of that element</param>
        public static CodeNamespace Process(string xsdFile, string targetNamespace, bool chooseElement, string elementName)
        {
            // XmlSchema.Read and Compile take no validation handler here, so a malformed or
            // invalid schema throws, and the exception leaves Process uncaught.
            XmlSchema schema;
            using (FileStream fs = new FileStream(xsdFile, FileMode.Open, FileAccess.Read))
            {
                schema = XmlSchema.Read(fs, null);
                schema.Compile(null);
                fs.Close();
            }
            // The importer resolves names against this schema set, and the exporter adds each
            // generated type declaration to codeNamespace, which every later pass edits in place.
            XmlSchemas schemas = new XmlSchemas();
            schemas.Add(schema);
            XmlSchemaImporter schemaImporter = new XmlSchemaImporter(schemas);
            CodeNamespace codeNamespace = new CodeNamespace(targetNamespace);
            XmlCodeExporter codeExporter = new XmlCodeExporter(codeNamespace);
            // First pass: named schema types, imported with ImportSchemaType; with chooseElement
            // false, every one of them is exported.
            foreach (XmlSchemaType sType in schema.SchemaTypes.Values)
            {
                if (chooseElement)
                {
                    if (sType.QualifiedName.Name == elementName)
                    {
                        // Exporting a mapping adds its class, plus the classes it depends on, to
                        // codeNamespace.
                        XmlTypeMapping xmlMapping = schemaImporter.ImportSchemaType(sType.QualifiedName);
                        codeExporter.ExportTypeMapping(xmlMapping);
                    }
                    // In chooseElement mode, a match can also be a child of a type's base complex
                    // type, in a sequence, a choice or an all; items that are not elements are
                    // passed over.
                    if (sType.BaseXmlSchemaType is XmlSchemaComplexType)
                    {
                        XmlSchemaComplexType complex = ((XmlSchemaComplexType)sType.BaseXmlSchemaType);
                        if (complex.Particle is XmlSchemaGroupBase)
                            foreach (var item in ((XmlSchemaGroupBase)complex.Particle).Items.OfType<XmlSchemaElement>())
                            {
                                if (item.QualifiedName.Name == elementName)
                                {
                                    // The child element is wrapped in its own schema and added to
                                    // the set, so the importer can resolve it as a top-level
                                    // element by its qualified name; a top-level element may not
                                    // carry minOccurs or maxOccurs.
                                    item.MinOccursString = item.MaxOccursString = null;
                                    XmlSchema tempSchema = new XmlSchema();
                                    tempSchema.Items.Add(item);
                                    schemas.Add(tempSchema);
                                    // The item is now a top-level element of tempSchema, so it can
                                    // be imported by its qualified name like any global element.
                                    XmlTypeMapping xmlMapping = schemaImporter.ImportTypeMapping(item.QualifiedName);
                                    codeExporter.ExportTypeMapping(xmlMapping);
                                }
                            }
                    }
                }
                else
                {
                    XmlTypeMapping xmlMapping = schemaImporter.ImportSchemaType(sType.QualifiedName);
                    codeExporter.ExportTypeMapping(xmlMapping);
                }
            }
            // Second pass: top-level elements, imported with ImportTypeMapping by qualified name;
            // this covers anonymous types that the first pass cannot reach.
            foreach (XmlSchemaElement element in schema.Elements.Values)
            {
                if (chooseElement)
                {
                    if (element.QualifiedName.Name == elementName)
                    {
                        XmlTypeMapping xmlMapping = schemaImporter.ImportTypeMapping(element.QualifiedName);
                        codeExporter.ExportTypeMapping(xmlMapping);
                    }
                    // For an element, its own complex type is searched for a child with the chosen
                    // name, unlike the first pass, which looks at a type's base type.
                    if (element.ElementSchemaType is XmlSchemaComplexType)
                    {
                        XmlSchemaComplexType complex = ((XmlSchemaComplexType)element.ElementSchemaType);
                        if (complex.Particle is XmlSchemaGroupBase)
                            foreach (var item in ((XmlSchemaGroupBase)complex.Particle).Items.OfType<XmlSchemaElement>())
                            {
                                if (item.QualifiedName.Name == elementName)
                                {
                                    item.MinOccursString = item.MaxOccursString = null;
                                    XmlSchema tempSchema = new XmlSchema();
                                    tempSchema.Items.Add(item);
                                    schemas.Add(tempSchema);
                                    XmlTypeMapping xmlMapping = schemaImporter.ImportTypeMapping(item.QualifiedName);
                                    codeExporter.ExportTypeMapping(xmlMapping);
                                }
                            }
                    }
                }
                else
                {
                    XmlTypeMapping xmlMapping = schemaImporter.ImportTypeMapping(element.QualifiedName);
                    codeExporter.ExportTypeMapping(xmlMapping);
                }
            }
            // Third pass: each schema type is paired with the generated declaration of the same
            // exact name; a type with no such declaration gets null and is left alone.
            foreach (XmlSchemaType sType in schema.SchemaTypes.Values)
            {
                var codeType = getcodeType(ref codeNamespace, sType.Name);
                if (codeType != null)
                {
                    if (sType is XmlSchemaComplexType)
                    {
                        // Each attribute default is stored on the declaration as UserData under a
                        // "default." key, for example "default.count" with value "5", for the
                        // constructor pass to read.
                        var attributes = ((XmlSchemaComplexType)sType).Attributes.Cast<XmlSchemaAttribute>().Where(att => att.DefaultValue != null);
                        if (attributes.Count() > 0)
                            foreach (var att in attributes)
                                codeType.UserData.Add(string.Format("default.{0}", att.Name), att.DefaultValue);
                    }
                    if (sType.Annotation != null)
                    {
                        // The exporter's comments are replaced only when the schema type carries
                        // an annotation; without one they stay as they were.
                        codeType.Comments.Clear();
                        foreach (XmlSchemaDocumentation doc in sType.Annotation.Items.OfType<XmlSchemaDocumentation>())
                        {
                            foreach (XmlNode node in doc.Markup)
                            {
                                XmlNode nodes = node;
                                XmlElement element;
                                // Markup that is not an element, such as plain text inside
                                // xs:documentation, becomes a whole summary made from its text.
                                if (nodes is XmlElement) element = (XmlElement)nodes;
                                else
                                {
                                    var comment = new CodeComment();
                                    comment.DocComment = true;
                                    // Newline characters are trimmed from the ends first, then
                                    // whitespace, so "\r\n Order header \r\n" yields
                                    // "<summary>Order header</summary>".
                                    comment.Text = new StringBuilder().AppendFormat("<summary>{0}</summary>", nodes.InnerText).ToString().Trim(Environment.NewLine.ToCharArray()).Trim();
                                    codeType.Comments.Add(new CodeCommentStatement(comment));
                                    continue;
                                }
                                // Element markup is used only when it is named summary or remarks,
                                // and only the text of its first child node is taken; other
                                // elements are passed over.
                                if (element.Name == "summary")
                                {
                                    var comment = new CodeComment();
                                    comment.DocComment = true;
                                    comment.Text = new StringBuilder().AppendFormat("<summary>{0}</summary>", element.ChildNodes[0].InnerText).ToString().Trim(Environment.NewLine.ToCharArray()).Trim();
                                    codeType.Comments.Add(new CodeCommentStatement(comment));
                                }
                                if (element.Name == "remarks")
                                {
                                    var comment = new CodeComment();
                                    comment.DocComment = true;
                                    comment.Text = new StringBuilder().AppendFormat("<remarks>{0}</remarks>", element.ChildNodes[0].InnerText).ToString().Trim(Environment.NewLine.ToCharArray()).Trim();
                                    codeType.Comments.Add(new CodeCommentStatement(comment));
                                }
                            }
                        }
                    }
                }

                // Attribute documentation goes onto the matching property rather than the class.
                if (codeType != null && sType is XmlSchemaComplexType)
                {
                    foreach (var att in ((XmlSchemaComplexType)sType).Attributes)
                    {
                        var attribute = (XmlSchemaAttribute)att;
                        if (attribute.Annotation != null && attribute.Annotation.Items.OfType<XmlSchemaDocumentation>().Any())
                        {
                            // Properties are matched by the attribute name with hyphens removed,
                            // so the attribute "item-count" matches the property itemCount; only
                            // the first match receives the comment.
                            var properties = ((CodeTypeDeclaration)codeType).Members.OfType<CodeMemberProperty>().Where(property => property.Name == attribute.Name.Replace("-", ""));
                            if (properties.Count() > 0)
                            {
                                properties.First().Comments.Clear();
                                var comment = new CodeComment();
                                comment.DocComment = true;
                                // Only the first xs:documentation of the attribute, and only its
                                // first markup node, is used, trimmed of spaces, CR and LF.
                                comment.Text = new StringBuilder().AppendFormat("<summary>{0}</summary>", attribute.Annotation.Items.OfType<XmlSchemaDocumentation>().First().Markup[0].InnerText.Trim(" \r\n".ToCharArray())).ToString();
                                properties.First().Comments.Add(new CodeCommentStatement(comment));
                            }
                        }
                    }
                }
            }
            // Fourth pass: element-level documentation, matched by the element's name against the
            // generated type names.
            foreach (XmlSchemaElement element in schema.Elements.Values)
            {
                var codeType = getcodeType(ref codeNamespace, element.Name);
                if (codeType != null)
                {
                    if (element.Annotation != null)
                    {
                        codeType.Comments.Clear();
                        foreach (XmlSchemaDocumentation doc in element.Annotation.Items.OfType<XmlSchemaDocumentation>())
                        {
                            foreach (var node in doc.Markup)
                            {
                                XmlNode nodes = node;
                                XmlElement element1;
                                if (nodes is XmlElement) element1 = (XmlElement)nodes;
                                else
                                {
                                    var comment = new CodeComment();
                                    comment.DocComment = true;
                                    comment.Text = new StringBuilder().AppendFormat("<summary>{0}</summary>", nodes.InnerText).ToString().Trim(Environment.NewLine.ToCharArray()).Trim();
                                    codeType.Comments.Add(new CodeCommentStatement(comment));
                                    continue;
                                }
                                // At element level, the code looks for xs:annotation nodes whose
                                // id is summary or remarks.
                                if (element1.Name == "xs:annotation")
                                {
                                    // GetAttribute returns an empty string when id is missing, so
                                    // such an annotation adds nothing.
                                    if (element1.GetAttribute("id") == "summary")
                                    {
                                        var comment = new CodeComment();
                                        comment.DocComment = true;
                                        comment.Text = new StringBuilder().AppendFormat("<summary>{0}</summary>", element1.ChildNodes[0].InnerText).ToString().Trim(Environment.NewLine.ToCharArray()).Trim();
                                        codeType.Comments.Add(new CodeCommentStatement(comment));
                                    }
                                    if (element1.GetAttribute("id") == "remarks")
                                    {
                                        var comment = new CodeComment();
                                        comment.DocComment = true;
                                        comment.Text = new StringBuilder().AppendFormat("<remarks>{0}</remarks>", element1.ChildNodes[0].InnerText).ToString().Trim(Environment.NewLine.ToCharArray()).Trim();
                                        codeType.Comments.Add(new CodeCommentStatement(comment));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Final pass over all generated types; the three working values are reused across
            // types and reset at the top of each one.
            if (AuthorCodeDom)
            {
                bool foundElement = false;
                var foundElements = new List<CodeMemberField>();
                var foundDefaults = new List<CodeObject>();
                foreach (CodeTypeDeclaration type in codeNamespace.Types)
                {
                    foundElement = false;
                    foundElements.Clear();
                    foundDefaults.Clear();


                    // These keys come only from the third pass, so only a class built from a named
                    // complex type with defaulted attributes will have any.
                    var columnTags = ((IEnumerable)type.UserData).Cast<DictionaryEntry>().Where(userTag => userTag.Key.ToString().StartsWith("default."));
                    if (columnTags.Count() > 0)
                    {
                        foundElement = true;
                        // foundDefaults, cleared per type, holds at most the current type, whose
                        // defaults the constructor assigns.
                        foundDefaults.Add(type);
                    }

                    foreach (var codeTypeMember in type.Members)
                    {
                        if (codeTypeMember is CodeMemberField)
                        {
                            var fi = (CodeMemberField)codeTypeMember;
                            // Array fields get a "new" only below, once they are made into lists.
                            if (fi.Type.ArrayRank == 0)
                            try
                            {
                                // Type.GetType resolves names such as System.Int32, which is
                                // primitive and skipped, or System.DateTime, which is not and is
                                // queued for construction. For a generated class name it returns
                                // null, and the exception from IsPrimitive lands in the catch,
                                // which queues the field as well.
                                if (!Type.GetType(fi.Type.BaseType).IsPrimitive)
                                {
                                    if (fi.Type.BaseType != "System.String")
                                    {
                                        foundElement = true;
                                        foundElements.Add(fi);
                                    }
                                }
                            }
                            catch
                            {
                                foundElement = true;
                                foundElements.Add(fi);
                            }
                            if (ChangeArrayWithLits)
                                if (fi.Type.ArrayRank > 0)
                                {
                                    // Adds an import of System.Collections.Generic so that the
                                    // short name List resolves in the written code.
                                    addImport(ref codeNamespace, typeof(List<object>));
                                    // The element type keeps the array's BaseType, so a field of
                                    // type Item[] becomes List<Item>.
                                    fi.Type = new CodeTypeReference(typeof(List<object>).Name, new CodeTypeReference(fi.Type.BaseType));
                                    // The converted list field is queued, so the constructor emits
                                    // new List<Item>() for it.
                                    foundElements.Add(fi);
                                    foundElement = true;
                                }
                        }
                        if (codeTypeMember is CodeMemberProperty)
                        {
                            // Properties are converted to the same List<T> type as their fields
                            // but are not queued, since only fields are created in the
                            // constructor.
                            var fi = (CodeMemberProperty)codeTypeMember;
                            if (ChangeArrayWithLits)
                                if (fi.Type.ArrayRank > 0)
                                {
                                    fi.Type = new CodeTypeReference(typeof(List<object>).Name, new CodeTypeReference(fi.Type.BaseType));
                                    foundElement = true;
                                }
                        }
                    }

                    // A type with no reference-typed fields, no arrays and no attribute defaults
                    // keeps the constructors the exporter gave it.
                    if (foundElement)
                    {

                        // ToList below takes a copy of the matches before removal begins, as
                        // Members must not change while the query enumerates it.
                        var CT = from ee in type.Members.Cast<CodeObject>() where ee is CodeConstructor select ee;
                        // Removes the constructors the exporter made, wherever they sit in Members.
                        foreach (CodeTypeMember constructor in CT.ToList())
                            type.Members.Remove(constructor);
                        // The field and property assignments use bare names, which both providers
                        // emit without a this or Me prefix.
                        var codeCons = new CodeConstructor();
                        // Fields are created first, so that no "new" resets a default assigned below.
                        foreach (var field in foundElements)
                            codeCons.Statements.Add(new CodeAssignStatement(new CodeVariableReferenceExpression(field.Name), new CodeObjectCreateExpression(field.Type)));
                        foreach (CodeTypeDeclaration className in foundDefaults)
                        {
                            foreach (DictionaryEntry userTag in className.UserData)
                            {
                                // Substring(8) drops the "default." prefix (8 characters), so the
                                // key "default.count" becomes an assignment to the property count,
                                // named with hyphens removed as the exporter names it. The value is
                                // the one the exporter wrote in the property's DefaultValueAttribute
                                // when that takes the value alone; otherwise it is emitted as a raw
                                // snippet.
                                var propertyName = userTag.Key.ToString().Substring(8).Replace("-", "");
                                var defaultValue = className.Members.OfType<CodeMemberProperty>().Where(property => property.Name == propertyName).SelectMany(property => property.CustomAttributes.Cast<CodeAttributeDeclaration>()).Where(attribute => attribute.Name == typeof(System.ComponentModel.DefaultValueAttribute).FullName && attribute.Arguments.Count == 1).Select(attribute => attribute.Arguments[0].Value).FirstOrDefault();
                                codeCons.Statements.Add(new CodeAssignStatement(new CodeVariableReferenceExpression(propertyName), defaultValue ?? new CodeSnippetExpression(userTag.Value.ToString())));
                            }
                        }
                        // Setting Attributes replaces the whole mask, leaving a plain public
                        // instance constructor with no parameters.
                        codeCons.Attributes = MemberAttributes.Public;
                        type.Members.Add(codeCons);
                    }
                }
            }
            return codeNamespace;
        }

        /// <summary>
        /// Adds a using or Imports line for the namespace of the given type to the generated code.
        /// </summary>
        internal static void addImport(ref CodeNamespace ns, Type t)
        {
            ns.Imports.Add(new CodeNamespaceImport(t.Namespace));
        }

        /// <summary>
        /// Linear search of the namespace's types by exact, case-sensitive name; the first match is
        /// returned, and null when none matches.
        /// </summary>
        internal static CodeTypeMember getcodeType(ref CodeNamespace ns, string elementName)
        {
            foreach (CodeTypeMember ct in ns.Types)
            {
                if (ct.Name == elementName)
                {
                    return ct;
                }
            }
            return null;
        }

        public static void AddAnnotation(string xmlSchemaPath, string codeFilePath)
        {
            CodeCompileUnit unit = new CodeCompileUnit();
            Microsoft.VisualBasic.VBCodeProvider provider = new Microsoft.VisualBasic.VBCodeProvider();
            unit = provider.Parse(new System.IO.StreamReader(codeFilePath));
            System.Reflection.Assembly assem = System.Reflection.Assembly.LoadFile(codeFilePath);
            XmlSchema originalSchema = XmlSchema.Read(new System.IO.StreamReader(xmlSchemaPath), null);
            List<string> elementNames = new List<string>();
            foreach (object element in originalSchema.Elements.Values)
            {
                elementNames.AddRange(getElements(element));
            }
            List<System.Reflection.Module> modules = new List<System.Reflection.Module>();
            foreach (string item in elementNames)
            {
                modules.Add(assem.GetModule(item));
            }

        }

        /// <summary>
        /// Collects the names of the element and of all its nested child elements, recursing into
        /// choice, sequence or all particles. Items in a group are listed before their own
        /// descendants. A group reference makes the cast to XmlSchemaGroupBase throw.
        /// </summary>
        public static List<string> getElements(object value)
        {
            // A value that is not an XmlSchemaElement yields an empty list, so items such as
            // xs:any add nothing.
            List<string> elementNames = new List<string>();
            if (value is XmlSchemaElement)
            {
                XmlSchemaElement element = (XmlSchemaElement)value;
                elementNames.Add(element.Name);
                if (element.ElementSchemaType is XmlSchemaComplexType)
                {
                    XmlSchemaComplexType complex = ((XmlSchemaComplexType)element.ElementSchemaType);
                    if (complex.Particle != null)
                    {
                        object particle;
                        // The choice branch and the other group branch work the same way; each
                        // runs two loops over the same items.
                        if (complex.Particle is XmlSchemaChoice)
                        {
                            foreach (XmlSchemaObject item in ((XmlSchemaChoice)complex.Particle).Items)
                            {
                                particle = item;
                                if (particle is XmlSchemaElement)
                                    elementNames.Add(((XmlSchemaElement)particle).Name);
                            }
                            // Recursing returns the item's own name first, and Skip(1) drops it,
                            // since the loop above already added it. For root with a sequence of a
                            // and b, where a holds c, the result is root, a, b, c.
                            foreach (XmlSchemaObject item in ((XmlSchemaChoice)complex.Particle).Items)
                            {
                                particle = item;
                                elementNames.AddRange(getElements(particle).Skip(1));
                            }
                        }
                        else
                        {
                            foreach (XmlSchemaObject item in ((XmlSchemaGroupBase)complex.Particle).Items)
                            {
                                particle = item;
                                if (particle is XmlSchemaElement)
                                    elementNames.Add(((XmlSchemaElement)particle).Name);
                            }
                            foreach (XmlSchemaObject item in ((XmlSchemaGroupBase)complex.Particle).Items)
                            {
                                particle = item;
                                elementNames.AddRange(getElements(particle).Skip(1));
                            }
                        }
                    }
                }
            }
            return elementNames;
        }

        /// <summary>
        /// Writes the namespace as one source file in the selected language and returns true; any
        /// exception, such as an unwritable path, makes it return false instead.
        /// </summary>
        public static bool saveResultToFile(string filePath, string fileName, CodeNamespace ns)
        {
            try
            {
                
                System.CodeDom.Compiler.CodeDomProvider provider = null;

                // Each enabled flag overwrites provider in turn, so with several enabled the last
                // one reached in enumeration is used; VJS, JS and CPP set nothing.
                foreach (var lang in languages.Where(ee => ee.Value))
                {
                    if (lang.Key == "VB")
                    {
                        provider = new Microsoft.VisualBasic.VBCodeProvider();
                    }
                    if (lang.Key == "CS")
                    {
                        provider = new Microsoft.CSharp.CSharpCodeProvider();
                    }
                }

                //get file to create and full file path
                System.IO.FileInfo codeFile = new System.IO.FileInfo(filePath + @"\" + fileName);
                // With no usable language enabled, provider is still null here, and the exception
                // goes to the catch. Otherwise the extension is replaced: "C:\out" and "Types.xsd"
                // with CS give "C:\out\Types.cs".
                string desireFile = Path.ChangeExtension(
                                                        codeFile.FullName,
                                                        "." + provider.FileExtension);
                using (System.IO.StreamWriter stream = new System.IO.StreamWriter(desireFile))
                {
                    // The stream is disposed after writing, which flushes the generated code to
                    // disk before true is returned.
                    provider.GenerateCodeFromNamespace(
                        ns,
                        stream,
                        new System.CodeDom.Compiler.CodeGeneratorOptions());
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the keys of all enabled language flags, in the dictionary's enumeration order.
        /// </summary>
        public static List<string> getLanguages()
        {
            return languages.Where(lang => lang.Value).Select(lang => lang.Key).ToList();
        }
    }
}
