/*
 * Holds a start page key, its location and a timestamp.
 */
using System;

namespace telretia.Modules.StartPage
{
   internal sealed class StartPageOpen
   {
      public string Key { get; set; }
      public string Location { get; set; }
      public DateTime Utc { get; set; }
   }
}
