/*
 * Builds the end-connection choices shown in the editor, each carrying an EndConnectionProfile as
 * its item and an icon loaded for that profile. The list always starts with a no-end-connection
 * choice, followed by one choice per end type, or two when the type supports gender.
 */
using SOLRONIX.Features.ElementEditor.Models.Catalog;
using SOLRONIX.Features.ElementEditor.Models.Connections;
using SOLRONIX.Features.ElementEditor.Models.Selection;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.UI.Icons;
using System.Collections.Generic;

namespace SOLRONIX.Features.ElementEditor.Services
{
    internal static class EndConnectionChoiceFactory
    {
        public static List<ComponentSelectionChoice> CreateChoices(
            IEnumerable<PlaceholderEndType> endTypes)
        {
            var noEndConnectionText = LocalizationService.GetString(
                "Label_NoEndConnectionsChoice");
            var noEndConnectionProfile = new EndConnectionProfile(null, null);

            // The none choice comes first, with an empty Key and a profile whose end type and
            // gender are both null.
            var choices = new List<ComponentSelectionChoice>
            {
                new ComponentSelectionChoice
                {
                    Key = string.Empty,
                    PrimaryText = noEndConnectionText,
                    ToolTip = noEndConnectionText,
                    Value = CatalogIconLoader.LoadEndTypeIcon(noEndConnectionProfile),
                    Item = noEndConnectionProfile,
                    SearchText = noEndConnectionText
                }
            };

            foreach (var endType in endTypes)
            {
                // Gendered types expand into MALE and FEMALE variants, so three end types of which
                // one supports gender produce 1 + 2 + 1 + 1 = 5 choices.
                if (endType.SupportsGender)
                {
                    choices.Add(CreateChoice(endType, "MALE"));
                    choices.Add(CreateChoice(endType, "FEMALE"));
                }
                else
                {
                    choices.Add(CreateChoice(endType, null));
                }
            }

            return choices;
        }

        /// <summary>
        /// Placeholder for the none option, with the same localized label as the first choice, an
        /// empty key and no gender support.
        /// </summary>
        internal static PlaceholderEndType CreateNoneEndType()
        {
            return new PlaceholderEndType(
                LocalizationService.GetString("Label_NoEndConnectionsChoice"),
                string.Empty,
                false);
        }

        private static ComponentSelectionChoice CreateChoice(
            PlaceholderEndType endType,
            string? gender)
        {
            var profile = new EndConnectionProfile(endType.Key, gender);

            // Key, ToolTip and SearchText use the profile's display text; PrimaryText shows the
            // bare end-type key, and SecondaryText adds the gender to the name when a gender is
            // set.
            return new ComponentSelectionChoice
            {
                Key = profile.DisplayText,
                PrimaryText = endType.Key,
                SecondaryText = string.IsNullOrEmpty(gender)
                    ? endType.Name
                    : $"{endType.Name} - {gender}",
                ToolTip = $"{profile.DisplayText} - {endType.Name}",
                Value = CatalogIconLoader.LoadEndTypeIcon(profile),
                Item = profile,
                SearchText = $"{profile.DisplayText} {endType.Name}"
            };
        }
    }
}
