/*
 * Parses every C# file under the repository's src folder, skipping generated files under obj, and
 * compiles them with Roslyn into one library. The build uses the platform's assemblies plus the
 * game and library DLLs copied beside the tests. It must have no errors, and the plug-in's
 * _indicator field must bind to BenchLink.UI.RangeIndicator.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace BenchLink.Tests
{
    public class SourceTests
    {
        // Every file under src/, the older version at its top included, compiled as one project.
        [Fact]
        public void OlderVersionCompilesBesideTheNewerOneWithoutTakingItsNames()
        {
            var src = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src"));
            var trees = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories)
                .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
                .Select(f => CSharpSyntaxTree.ParseText(File.ReadAllText(f), path: f));
            var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
                .Concat(new[] { "UnityEngine", "Game", "BepInEx", "Jotunn", "0Harmony" }.Select(n => Path.Combine(AppContext.BaseDirectory, n + ".dll")))
                .Select(f => MetadataReference.CreateFromFile(f));
            var compilation = CSharpCompilation.Create("BenchLink", trees, references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

            Assert.Empty(compilation.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error));
            var indicator = (IFieldSymbol)compilation.GetTypeByMetadataName("BenchLink.BenchLinkPlugin").GetMembers("_indicator").Single();
            Assert.Equal("BenchLink.UI.RangeIndicator", indicator.Type.ToDisplayString());
        }
    }
}
