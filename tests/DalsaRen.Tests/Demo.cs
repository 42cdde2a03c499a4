using System.IO;
using System.Runtime.Serialization.Json;
using DalsaRen.Core.Characters;
using DalsaRen.Core.Configuration;
using DalsaRen.Tabletop;

namespace DalsaRen.Tests
{
    /// <summary>The demo rules the tabletop fixture holds and the catalog the program ships.</summary>
    public static class Demo
    {
        public static ResolutionRules Rules() => TabletopFixture.Rules;

        public static CharacterCatalog Catalog()
        {
            using (var stream = File.OpenRead(Path.Combine(System.AppContext.BaseDirectory, "demo-catalog.json")))
                return (CharacterCatalog)new DataContractJsonSerializer(typeof(CharacterCatalog)).ReadObject(stream);
        }
    }
}
