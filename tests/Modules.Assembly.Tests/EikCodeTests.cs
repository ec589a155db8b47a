/*
 * Runs the two private static steps of GenerateEikCodesCommand through reflection. They work on an
 * element that holds the fourteen part parameters and an RB_EIK_Code parameter found by GUID.
 * BuildCode joins the parts into one code and reports missing parts through an out list;
 * TryWriteCode then writes the code and returns whether it could. Each test keeps its transaction
 * open with a using declaration while parameters are stored and written.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using telretia.Modules.EikCode;
using Xunit;

namespace Modules.Assembly.Tests
{
    /// <summary>
    /// The command is gated by licence feature "rx"; these tests begin behind the gate, with the
    /// code building and writing steps the command runs per element.
    /// </summary>
    public class EikCodeTests
    {
        private static readonly string[] Parts =
        {
            "RB_EIK_Plant", "RB_EIK_Building", "RB_EIK_Level", "RB_EIK_Grid_reference", "RB_EIK_Functional_assignment",
            "RB_EIK_Functional_assignment_counter", "RB_EIK_Functional_assignment_subcounter", "RB_EIK_Function",
            "RB_EIK_Function_counter", "RB_EIK_Function_subcounter", "RB_EIK_Installation_location",
            "RB_EIK_Installation_location_counter", "RB_EIK_Product", "RB_EIK_Product_counter"
        };
        /// <summary>
        /// Values pair with Parts by index, and the expected code shows the layout. Plant,
        /// building, level and grid follow "++" joined by dots (A.B.C.D). Then come "==" with
        /// functional assignment E, counter 1 and ".2" subcounter; "=" with function F3.4; "+" with
        /// installation location L5; and "-" with product P6.
        /// </summary>
        private static readonly string[] Values = { "A", "B", "C", "D", "E", "1", "2", "F", "3", "4", "L", "5", "P", "6" };
        private static readonly Guid CodeGuid = new Guid("0e1c0de0-0000-4000-8000-000000000001");

        /// <summary>
        /// Invoke copies out-parameter results back into the arguments array, which is why the
        /// tests pass an array and read its second slot afterwards.
        /// </summary>
        private static object Call(string name, params object[] arguments) =>
            typeof(GenerateEikCodesCommand).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);

        /// <summary>
        /// missingPart skips the part at that index, and -1 skips none. The code parameter is added
        /// without a value, so a failed write leaves it null.
        /// </summary>
        private static Element Element(Document document, int missingPart)
        {
            var element = document.AddElement(new FamilyInstance());
            for (var index = 0; index < Parts.Length; index++)
                if (index != missingPart)
                    element.AddParameter(Parts[index], StorageType.String).Store(Values[index]);
            element.AddParameter("RB_EIK_Code", StorageType.String, guid: CodeGuid);
            return element;
        }

        [Fact]
        public void Code_is_built_from_the_14_parts_and_written_to_RB_EIK_Code()
        {
            var document = new Document(new Application(), "Plant");
            using var transaction = new Transaction(document, "EIK");
            transaction.Start();
            var element = Element(document, -1);

            var arguments = new object[] { element, null };
            var code = (string)Call("BuildCode", arguments);

            Assert.Equal("++A.B.C.D==E1.2=F3.4+L5-P6", code);
            Assert.Empty((List<int>)arguments[1]);
            Assert.True((bool)Call("TryWriteCode", element, CodeGuid, code));
            Assert.Equal(code, element.get_Parameter(CodeGuid).AsString());
        }

        [Fact]
        public void Missing_part_is_reported_as_empty_and_a_read_only_code_is_not_written()
        {
            var document = new Document(new Application(), "Plant");
            using var transaction = new Transaction(document, "EIK");
            transaction.Start();
            var element = Element(document, 1);

            var arguments = new object[] { element, null };
            var code = (string)Call("BuildCode", arguments);

            // The building is missing: its place stays empty and the part is reported.
            Assert.Equal("++A..C.D==E1.2=F3.4+L5-P6", code);
            // Index 1 is RB_EIK_Building, so the building is the one part reported.
            Assert.Equal(new List<int> { 1 }, (List<int>)arguments[1]);
            element.get_Parameter(CodeGuid).IsReadOnly = true;
            // The parameter is made read-only after it was created, so TryWriteCode returns false
            // and stores nothing.
            Assert.False((bool)Call("TryWriteCode", element, CodeGuid, code));
            Assert.Null(element.get_Parameter(CodeGuid).AsString());
        }
    }
}
