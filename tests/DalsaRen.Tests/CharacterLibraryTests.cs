/*
 * Checks the character library and the quick-sheet preferences against real files under a
 * per-instance temporary root, which Dispose deletes after each test. Characters are saved, read,
 * refused when invalid, and deleted by Id. Preferences are reordered, collapsed, written as
 * per-user JSON and read back with the same serializer.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using DalsaRen.Application.Characters;
using DalsaRen.Application.Commands;
using Xunit;

namespace DalsaRen.Tests
{
    public sealed class CharacterLibraryTests : IDisposable
    {
        readonly string _root = Path.Combine(Path.GetTempPath(), "dalsaren-characters-" + Guid.NewGuid().ToString("N"));
        public void Dispose() => Directory.Delete(_root, true);

        [Fact]
        public void LibrarySavesReadsAndDeletesCharacters()
        {
            var library = new CharacterLibrary(_root);
            var hero = CharacterDemo.Create(Demo.Catalog(), Demo.Rules());
            library.Save(new CharacterDocument { Entity = hero }, Demo.Rules());
            var path = Assert.Single(library.Files());
            var read = library.Read(path, Demo.Rules());
            Assert.Equal((hero.Character.Name, hero.Skills["melee"], false), (read.Entity.Character.Name, read.Entity.Skills["melee"], read.IsDraft));
            hero.Character.Hp = 99;
            // At HP 99 the finished character breaks the rules, so Save refuses it; saved as a
            // draft, the same entity is kept unchanged.
            Assert.Throws<ArgumentException>(() => library.Save(new CharacterDocument { Entity = hero }, Demo.Rules()));
            library.Save(new CharacterDocument { Entity = hero, IsDraft = true }, Demo.Rules());
            Assert.Equal(99, library.Read(path, Demo.Rules()).Entity.Character.Hp);
            // Flipping the flag in the file makes Read check the stored HP, so the rules are
            // enforced when reading as well as when saving. The Replace only matches because the
            // serializer writes no space after the colon.
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"IsDraft\":true", "\"IsDraft\":false"));
            Assert.Contains("HP must be", Assert.Throws<ArgumentException>(() => library.Read(path, Demo.Rules())).Message);
            // An Id that climbs out of the library folder is refused. A root with a trailing
            // separator still deletes by Id, and deleting a second time returns false.
            Assert.Throws<ArgumentException>(() => library.Delete("../" + hero.Id));
            Assert.True(new CharacterLibrary(_root + Path.DirectorySeparatorChar).Delete(hero.Id));
            Assert.False(library.Delete(hero.Id));
            Assert.Empty(library.Files());
        }

        [Fact]
        public void QuickSheetPreferencesMoveToggleAndSavePerUser()
        {
            var preferences = new QuickSheetPreferences();
            preferences.Move("skills", -1);
            preferences.Move("health", -1);
            preferences.Move("inventory", 1);
            preferences.Toggle("skills");
            preferences.Toggle("inventory");
            preferences.Toggle("health");
            preferences.Toggle("health");
            preferences.Save(_root, "player");
            QuickSheetPreferences read;
            using (var stream = File.OpenRead(Path.Combine(_root, "player.quick-sheet.json")))
                read = (QuickSheetPreferences)new DataContractJsonSerializer(typeof(QuickSheetPreferences)).ReadObject(stream);
            // "inventory" appears in neither list, so moving or toggling an unknown section leaves
            // no trace. Toggling health twice leaves it expanded.
            Assert.Equal(new[] { "health", "attributes", "conditions", "actions", "skills", "reactions", "passions", "features" }, read.Order);
            Assert.Equal(new[] { "skills" }, read.Collapsed);
            // The user name becomes part of the file name, so a name that contains a path segment
            // is refused.
            Assert.Throws<CommandValidationException>(() => preferences.Save(_root, "../player"));
        }
    }
}
