/*
 * Turns a configuration definition into C# source and compiles it in memory, producing one class
 * per configuration item. GenerateDefinitionSource puts every item of every section into a
 * namespace named after the definition type. For each item, GenerateItemClassSource emits a field
 * and property per supported parameter, a private Set that loads a matching ConfObject, and static
 * VisibilityTest and RangeCheckTest dispatchers. The dispatchers run condition text taken verbatim
 * from the item inside per-parameter instance methods, after Set has loaded the values, so that
 * text can read the properties by name. CompileDefinition hands the source to the CodeDom C#
 * compiler with references to mscorlib, System and the assembly that holds ConfDefinition.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Text;
using System.CodeDom.Compiler;
using Microsoft.CSharp;

namespace Evrivik.Config5
{
    /// <summary>
    /// Plain dictionary keyed by a byte, so it holds at most 256 definitions, and adding a
    /// duplicate key throws as in any Dictionary.
    /// </summary>
    public class ConfList : Dictionary<byte, ConfDefinition>
    {
        public ConfList()
            : base()
        {
        }
    }

    public static class ConfClassGenerator
    {
        /// <summary>
        /// Evaluates to Evrivik.Config5, the namespace declared above; generated namespaces nest
        /// under it, e.g. Evrivik.Config5.Definition_5.
        /// </summary>
        internal static readonly string Namespace = typeof(ConfClassGenerator).Namespace;
        /// <summary>
        /// These strings name the two static test methods written into every generated item class,
        /// so any reflection lookup of those methods must use the same strings.
        /// </summary>
        internal static readonly string MethodVisibilityTest = "VisibilityTest";
        internal static readonly string MethodRangeCheckTest = "RangeCheckTest";

        /// <summary>
        /// Gives the namespace segment for one definition, e.g. type 5 gives Definition_5; the
        /// invariant culture keeps the name the same under any locale.
        /// </summary>
        internal static string GetDefinitionName(ConfDefinition Definition)
        {
            if (Definition == null)
                throw new ArgumentNullException();

            return string.Format(CultureInfo.InvariantCulture, "Definition_{0}", Definition.Type);
        }

        internal static string GetConfItemName(ConfItem Item)
        {
            if (Item == null)
                throw new ArgumentNullException();
            // A section and definition are required even though only addresses reach the name.
            // GenerateItemClassSource calls this first, so this check also guards its later uses
            // of Item.Section.
            if (Item.Section == null || Item.Section.Definition == null)
                throw new ArgumentException();

            // Only arguments 1 and 2 appear in the format, so section 3, item 7 gives
            // Section_3_Item_7 whatever the definition type; the type is already in the enclosing
            // namespace.
            return string.Format(CultureInfo.InvariantCulture, "Section_{1}_Item_{2}",
                Item.Section.Definition.Type, Item.Section.Address, Item.Address);
        }

        internal static string GetConfItemFullName(ConfItem Item)
        {
            if (Item == null)
                throw new ArgumentNullException();
            if (Item.Section == null || Item.Section.Definition == null)
                throw new ArgumentException();

            // Matches the namespace and class name that GenerateDefinitionSource emits, e.g.
            // Evrivik.Config5.Definition_5.Section_3_Item_7.
            return string.Format("{0}.{1}.{2}", Namespace,
                GetDefinitionName(Item.Section.Definition), GetConfItemName(Item));
        }

        /// <summary>
        /// Only parameters of these six types get a field, a property and a load line in Set;
        /// parameters of any other type are left out of the generated class.
        /// </summary>
        internal static bool IsSupportedParameterType(ConfParameterType type)
        {
            return type == ConfParameterType.Integer ||
                type == ConfParameterType.Float ||
                type == ConfParameterType.Binary ||
                type == ConfParameterType.VarBinary ||
                type == ConfParameterType.String ||
                type == ConfParameterType.VarString;
        }

        /// <summary>
        /// Makes a parameter name usable in generated code. The first character must be an ASCII
        /// letter or underscore, later ones may also be digits, and anything else becomes an
        /// underscore, so "1st value" becomes "_st_value". Length is kept, an empty string stays
        /// empty, and null returns null. Two names differing only in replaced characters map to the
        /// same identifier.
        /// </summary>
        private static string ConvertToCSharpIdentifier(string value)
        {
            if (value != null)
            {
                const string Digits = "0123456789";
                const string Letters = "_ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

                StringBuilder sb = new StringBuilder(value);
                if (sb.Length > 0 && Letters.IndexOf(sb[0]) < 0)
                    sb[0] = '_';

                for (int i = 1; i < sb.Length; i++)
                    if (Digits.IndexOf(sb[i]) < 0 && Letters.IndexOf(sb[i]) < 0)
                        sb[i] = '_';

                return sb.ToString();
            }

            return null;
        }

        /// <summary>
        /// Integers map to the unsigned type of their aligned size in bytes (1 to byte, 2 to
        /// ushort, 4 to uint, 8 to ulong), and 4- or 8-byte floats map to float or double. Text
        /// types map to string and binary types to byte[]; any other size or type throws
        /// ArgumentException.
        /// </summary>
        private static string GetParameterType(ConfParameter Parameter)
        {
            if (Parameter == null)
                throw new ArgumentNullException();

            switch (Parameter.Type)
            {
                case ConfParameterType.Integer:
                    switch (Parameter.AlignedSize)
                    {
                        case 1:
                            return "byte";
                        case 2:
                            return "ushort";
                        case 4:
                            return "uint";
                        case 8:
                            return "ulong";
                        default:
                            throw new ArgumentException(string.Format(
                                "Unsupported integer size = {0}", Parameter.AlignedSize));
                    }

                case ConfParameterType.Float:
                    switch (Parameter.AlignedSize)
                    {
                        case 4:
                            return "float";
                        case 8:
                            return "double";
                        default:
                            throw new ArgumentException(string.Format(
                                "Unsupported float size = {0}", Parameter.AlignedSize));
                    }

                case ConfParameterType.VarString:
                case ConfParameterType.String:
                    return "string";

                case ConfParameterType.VarBinary:
                case ConfParameterType.Binary:
                    return "byte[]";
            }

            throw new ArgumentException(string.Format("Unsupported parameter type = {0}", Parameter.Type));
        }

        /// <summary>
        /// Walks OrderedParameters several times: once each for fields, properties, Set lines, and
        /// the two kinds of condition methods. The generated members therefore follow that same
        /// parameter order.
        /// </summary>
        private static string GenerateItemClassSource(ConfItem Item)
        {
            if (Item == null)
                return string.Empty;

            StringBuilder sb = new StringBuilder();

            sb.AppendLine(string.Format("public class {0}", GetConfItemName(Item)));
            sb.AppendLine("{");

            foreach (ConfParameter p in Item.OrderedParameters)
                if (IsSupportedParameterType(p.Type))
                    sb.AppendLine(string.Format("    private {0} @_{1};",
                        GetParameterType(p), ConvertToCSharpIdentifier(p.Name)));

            sb.AppendLine();

            foreach (ConfParameter p in Item.OrderedParameters)
                if (IsSupportedParameterType(p.Type))
                {
                    // The @ prefix lets a converted name that is a C# keyword, such as class,
                    // still compile as a property name.
                    sb.AppendLine(string.Format("    public {0} @{1}",
                        GetParameterType(p), ConvertToCSharpIdentifier(p.Name)));
                    sb.AppendLine("    {");
                    sb.AppendLine("        get");
                    sb.AppendLine("        {");
                    sb.AppendLine(string.Format("            return @_{0};",
                        ConvertToCSharpIdentifier(p.Name)));
                    sb.AppendLine("        }");
                    sb.AppendLine("        set");
                    sb.AppendLine("        {");
                    sb.AppendLine(string.Format("            @_{0} = value;",
                        ConvertToCSharpIdentifier(p.Name)));
                    sb.AppendLine("        }");
                    sb.AppendLine("    }");
                    sb.AppendLine();
                }

            // The generated Set rejects a null object and any object whose item address, section
            // address or definition type differs from the values written in here, so an item class
            // loads only objects of its own item.
            sb.AppendLine("    private void Set(ConfObject Object)");
            sb.AppendLine("    {");
            sb.AppendLine("        if (Object == null)");
            sb.AppendLine("            throw new ArgumentNullException();");
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "        if (Object.Item == null || Object.Item.Address != {0}", Item.Address));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "                || Object.Item.Section == null || Object.Item.Section.Address != {0}", Item.Section.Address));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "                || Object.Item.Section.Definition == null || Object.Item.Section.Definition.Type != {0})",
                Item.Section.Definition.Type));
            sb.AppendLine("            throw new ArgumentException();");
            sb.AppendLine();

            // Values are looked up in Object.Values by parameter id, not by position in
            // OrderedParameters.
            foreach (ConfParameter p in Item.OrderedParameters)
                if (IsSupportedParameterType(p.Type))
                    switch (p.Type)
                    {
                        case ConfParameterType.Integer:
                            sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                                "        @{0} = ({1})Object.Values[{2}].ULongValue;", ConvertToCSharpIdentifier(p.Name),
                                GetParameterType(p), p.Id));
                            break;

                        case ConfParameterType.Float:
                            sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                                "        @{0} = ({1})Object.Values[{2}].FloatValue;", ConvertToCSharpIdentifier(p.Name),
                                GetParameterType(p), p.Id));
                            break;

                        case ConfParameterType.VarString:
                        case ConfParameterType.String:
                            sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                                "        @{0} = Object.Values[{1}].TextValue;", ConvertToCSharpIdentifier(p.Name),
                                p.Id));
                            break;

                        // Each binary value gets a new array of DataLength bytes, so the property
                        // never refers to the value's own Data array, and a zero length yields an
                        // empty array without a copy. The local is named value{id} so several
                        // binary parameters in one Set do not clash.
                        case ConfParameterType.VarBinary:
                        case ConfParameterType.Binary:
                            string varName = string.Format(CultureInfo.InvariantCulture,
                                "value{0}", p.Id);
                            sb.AppendLine();
                            sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                                "        ConfValue {0} = Object.Values[{1}];", varName,
                                p.Id));
                            sb.AppendLine(string.Format(
                                "        @{0} = new byte[{1}.DataLength];", ConvertToCSharpIdentifier(p.Name),
                                varName));
                            sb.AppendLine(string.Format(
                                "        if ({0}.DataLength > 0)", varName));
                            sb.AppendLine(string.Format(
                                "             Array.Copy({0}.Data, @{1}, {0}.DataLength);", varName,
                                ConvertToCSharpIdentifier(p.Name)));
                            sb.AppendLine();
                            break;
                    }
            sb.AppendLine("    }");
            sb.AppendLine();

            sb.AppendLine(string.Format("    public static bool {0}(ConfObject Object, ConfParameter Parameter)", MethodVisibilityTest));
            sb.AppendLine("    {");

            // Case lines are collected first so that, when no parameter has a condition, the
            // method becomes a bare return false with no empty switch. This loop covers every
            // parameter, supported type or not.
            StringBuilder switchBottom = new StringBuilder();
            foreach (ConfParameter p in Item.OrderedParameters)
                if (!string.IsNullOrEmpty(Item.VisibilityConditions[p.Id]))
                {
                    switchBottom.AppendLine(string.Format(CultureInfo.InvariantCulture,
                        "            case {0}:", p.Id));
                    // Each case works on a fresh instance, so one test never sees values loaded by
                    // another.
                    switchBottom.AppendLine(string.Format(CultureInfo.InvariantCulture,
                        "                return new {0}().Parameter_{1}_VisibilityTest(Object);",
                        GetConfItemName(Item), p.Id));
                }

            if (switchBottom.Length > 0)
            {
                // Null arguments and ids without a visibility condition return false.
                sb.AppendLine("        if (Parameter == null || Object == null)");
                sb.AppendLine("            return false;");
                sb.AppendLine();
                sb.AppendLine("        switch (Parameter.Id)");
                sb.AppendLine("        {");
                sb.Append(switchBottom.ToString());
                sb.AppendLine("            default:");
                sb.AppendLine("                return false;");
                sb.AppendLine("        }");
            }
            else
                sb.AppendLine("        return false;");

            sb.AppendLine("    }");
            sb.AppendLine();

            foreach (ConfParameter p in Item.OrderedParameters)
                if (!string.IsNullOrEmpty(Item.VisibilityConditions[p.Id]))
                {
                    // The condition text is pasted verbatim as statements between Set and the
                    // return, so it must be valid C# that assigns Result. If it leaves Result
                    // alone, the method returns false. Invalid text shows up as errors in
                    // CompileDefinition's results.
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                        "    private bool Parameter_{0}_VisibilityTest(ConfObject Object)", p.Id));
                    sb.AppendLine("    {");
                    sb.AppendLine("        bool Result = false;");
                    sb.AppendLine("        Set(Object);");
                    sb.AppendLine();
                    sb.AppendLine(Item.VisibilityConditions[p.Id]);
                    sb.AppendLine();
                    sb.AppendLine("        return Result;");
                    sb.AppendLine("    }");
                }

            // Mirrors VisibilityTest but defaults to true. Null arguments, ids without a condition
            // and conditions that never assign Result all pass the range check.
            sb.AppendLine(string.Format("    public static bool {0}(ConfObject Object, ConfParameter Parameter)", MethodRangeCheckTest));
            sb.AppendLine("    {");

            switchBottom = new StringBuilder();
            foreach (ConfParameter p in Item.OrderedParameters)
                if (!string.IsNullOrEmpty(Item.RangeCheckConditions[p.Id]))
                {
                    switchBottom.AppendLine(string.Format(CultureInfo.InvariantCulture,
                        "            case {0}:", p.Id));
                    switchBottom.AppendLine(string.Format(CultureInfo.InvariantCulture,
                        "                return new {0}().Parameter_{1}_RangeCheckTest(Object);",
                        GetConfItemName(Item), p.Id));
                }

            if (switchBottom.Length > 0)
            {
                sb.AppendLine("        if (Parameter == null || Object == null)");
                sb.AppendLine("            return true;");
                sb.AppendLine();
                sb.AppendLine("        switch (Parameter.Id)");
                sb.AppendLine("        {");
                sb.Append(switchBottom.ToString());
                sb.AppendLine("            default:");
                sb.AppendLine("                return true;");
                sb.AppendLine("        }");
            }
            else
                sb.AppendLine("        return true;");

            sb.AppendLine("    }");
            sb.AppendLine();

            foreach (ConfParameter p in Item.OrderedParameters)
                if (!string.IsNullOrEmpty(Item.RangeCheckConditions[p.Id]))
                {
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                        "    private bool Parameter_{0}_RangeCheckTest(ConfObject Object)", p.Id));
                    sb.AppendLine("    {");
                    sb.AppendLine("        bool Result = true;");
                    sb.AppendLine("        Set(Object);");
                    sb.AppendLine();
                    sb.AppendLine(Item.RangeCheckConditions[p.Id]);
                    sb.AppendLine();
                    sb.AppendLine("        return Result;");
                    sb.AppendLine("    }");
                }

            sb.AppendLine("}");

            return sb.ToString();
        }

        public static string GenerateDefinitionSource(ConfDefinition Definition)
        {
            if (Definition == null)
                throw new ArgumentNullException();
            if (!Definition.IsValid)
                throw new ArgumentException();

            StringBuilder sb = new StringBuilder();

            // These directives give the generated classes Array and the exception types from
            // System, and ConfObject, ConfValue and ConfParameter from this library.
            sb.AppendLine("using System;");
            sb.AppendLine("using Evrivik.Config5;");
            sb.AppendLine();
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "namespace {0}.{1}",
                Namespace, GetDefinitionName(Definition)));
            sb.AppendLine("{");

            // All sections share one namespace; class names stay distinct only while section and
            // item address pairs differ.
            foreach (ConfSection sec in Definition.Sections)
                foreach (ConfItem item in sec.Items)
                {
                    sb.AppendLine(GenerateItemClassSource(item));
                    sb.AppendLine();
                }

            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// Exceptions from GenerateDefinitionSource propagate before results is assigned. Errors
        /// also lists warnings, so the method returns true only when the compiler reports nothing
        /// at all.
        /// </summary>
        public static bool CompileDefinition(ConfDefinition Definition, out CompilerResults results)
        {
            string source = GenerateDefinitionSource(Definition);
            
            CodeDomProvider codeProvider = new CSharpCodeProvider();
            CompilerParameters parameters = new CompilerParameters();
            parameters.GenerateExecutable = false;
            // An in-memory build loads the assembly into the current process and exposes it
            // through results.CompiledAssembly instead of a file.
            parameters.GenerateInMemory = true;
            parameters.IncludeDebugInformation = false;
            parameters.ReferencedAssemblies.Add("mscorlib.dll");
            parameters.ReferencedAssemblies.Add("System.dll");
            // The generated source uses ConfObject and related types, so the file of the assembly
            // defining ConfDefinition must be referenced or compilation fails.
            var evrivikLib = System.Reflection.Assembly.GetAssembly(typeof(ConfDefinition));
            if (evrivikLib != null)
                parameters.ReferencedAssemblies.Add(evrivikLib.Location);
            else
                throw new InternalErrorException("ConfDefinition compile error: Missing Evrivik.dll");

            results = codeProvider.CompileAssemblyFromSource(parameters, new string[] { source });
            return results.Errors.Count == 0;
        }
    }
}
