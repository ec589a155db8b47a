/*
 * Runs SharedParameterManager.AddOrUpdateParameter three times on one in-memory Application and
 * Document. The first call creates the element and binds it, the second extends that binding with
 * one more category, and the third has nothing to do. Between the calls, the test checks the
 * element, its binding and the application's shared parameter file setting.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Xunit;

namespace telretia.Core.Tests
{
    [Collection("Runtime statics")]
    public class SharedParameterTests
    {
        /// <summary>
        /// A definition is created through a temporary shared parameter file and bound to its
        /// categories in its own transaction; the user's shared parameter file is restored. A
        /// later call adds missing categories to the binding, and an unchanged one changes nothing.
        /// </summary>
        [Fact]
        public void ParametersAreBoundAndLaterExtendedWithCategories()
        {
            // The manager must put this filename back after writing through its own temporary
            // file, and the next check reads it again.
            var application = new Application { SharedParametersFilename = "user-file.txt" };
            var document = new Document(application, "Project");
            // Only Walls and Doors exist in the document, so these are the only categories the
            // definition's ids can resolve to.
            document.Settings.Categories.Insert(new Category("Walls", BuiltInCategory.OST_Walls));
            document.Settings.Categories.Insert(new Category("Doors", BuiltInCategory.OST_Doors));
            var definition = new SharedParameterDefinition
            {
                Name = "TEL_Code", Guid = Guid.NewGuid(), Datatype = "TEXT",
                ParameterGroupId = "autodesk.parameter.group:identityData-1.0.0",
                BuiltInCategoryIds = { (int)BuiltInCategory.OST_Walls }
            };

            // No element with this guid exists yet, so true here means it was created and bound.
            Assert.True(SharedParameterManager.AddOrUpdateParameter(document, definition));
            Assert.Equal("user-file.txt", application.SharedParametersFilename);
            // A document that is no longer modifiable shows the manager's transaction was closed
            // rather than left open.
            Assert.False(document.IsModifiable);
            SharedParameterElement element = SharedParameterElement.Lookup(document, definition.Guid);
            // The "TEXT" datatype is expected to map to SpecTypeId.String.Text, and the group id
            // string to an equal ForgeTypeId.
            Assert.Equal(SpecTypeId.String.Text, element.GetDefinition().GetDataType());
            Assert.Equal(new ForgeTypeId(definition.ParameterGroupId), element.GetDefinition().GetGroupTypeId());
            var binding = (InstanceBinding)document.ParameterBindings[element.GetDefinition()];
            Assert.Equal(new[] { "Walls" }, binding.Categories.Cast<Category>().Select(c => c.Name));

            // Adding Doors to the definition is the only change before the second call.
            definition.BuiltInCategoryIds.Add((int)BuiltInCategory.OST_Doors);
            Assert.True(SharedParameterManager.AddOrUpdateParameter(document, definition));
            binding = (InstanceBinding)document.ParameterBindings[element.GetDefinition()];
            // The binding keeps Walls first and appends Doors after it.
            Assert.Equal(new[] { "Walls", "Doors" }, binding.Categories.Cast<Category>().Select(c => c.Name));

            // Same definition and same categories, so false reports that nothing was changed.
            Assert.False(SharedParameterManager.AddOrUpdateParameter(document, definition));
            // Any file with this prefix left in the temp folder fails the test, whichever run left
            // it there.
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "telretia_shared_parameters_*.txt"));
        }
    }
}
