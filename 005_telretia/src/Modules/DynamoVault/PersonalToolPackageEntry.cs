/*
 * Groups one personal tool with its graph text and icon text.
 */
namespace telretia.Modules.DynamoVault
{
    internal sealed class PersonalToolPackageEntry
    {
        public PersonalTool Tool { get; set; }
        public string Graph { get; set; }
        public string Icon { get; set; }
    }
}
