using System.Collections.Generic;
using System.IO;
using GameFix.Core;
using Xunit;

namespace GameFix.Tests
{
    public class DetectorTests
    {
        static readonly string WinDir = StandIn.WinDir;

        public DetectorTests() { StandIn.Ready(); }

        static Component Comp(params DetectRule[] rules)
        {
            return new Component { id = "t", name = "t", arch = "x86", install_type = "exe", detect = rules };
        }

        static DetectState StateOf(Component c)
        {
            new Detector(AppPaths.LibraryRoot).Detect(c);
            return c.state;
        }

        [Fact]
        public void ScanOfTheManifestGivesEachComponentItsStateFromTheStandIn()
        {
            Manifest m = Manifest.Load(AppPaths.ManifestPath);
            List<Component> all = new Detector(AppPaths.LibraryRoot).ScanAll(m);

            Assert.Equal(m.components.Length, all.Count);
            Assert.Equal(DetectState.Installed, m.ComponentsById["net48"].state);
            Assert.Contains("528040", m.ComponentsById["net48"].state_detail);
            Assert.Equal(DetectState.Installed, m.ComponentsById["msxml6"].state);
            Assert.Equal(DetectState.Outdated, m.ComponentsById["directx9"].state);
            Assert.Equal(DetectState.Missing, m.ComponentsById["vc2005_jp_x86"].state);
            Assert.Equal(DetectState.OnDemand, m.ComponentsById["openal"].state);
            Assert.Equal(DetectState.Manual, m.ComponentsById["applocale"].state);
            Assert.Equal(DetectState.NotApplicable, m.ComponentsById["marker"].state);
            Assert.Equal(Decision.Evaluate(m.ComponentsById["openal"], false, false, null), m.ComponentsById["openal"].decision_reason);
        }

        [Fact]
        public void EachRuleKindFindsWhatItNamesAndMissesWhatIsNotThere()
        {
            Directory.CreateDirectory(Path.Combine(WinDir, "rules", "a"));
            File.WriteAllText(Path.Combine(WinDir, "rules", "a", "one.dll"), "");
            File.WriteAllText(Path.Combine(WinDir, "SysWOW64", "rule32.dll"), "");

            Assert.Equal(DetectState.Installed, StateOf(Comp(new DetectRule { type = "file", file = "rule32.dll" })));
            Assert.Equal(DetectState.Missing, StateOf(Comp(new DetectRule { type = "file", file = "rule32.dll", arch = "x64" })));
            Assert.Equal(DetectState.Outdated, StateOf(Comp(new DetectRule { type = "file", file = "rule32.dll", min_version = "1.0" })));
            Assert.Equal(DetectState.Installed, StateOf(Comp(new DetectRule { type = "reg", key = "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full", value = "Release", min = 528040, arch = "x64" })));
            Assert.Equal(DetectState.Missing, StateOf(Comp(new DetectRule { type = "reg", key = "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full", value = "Release", min = 533320, arch = "x64" })));
            Assert.Equal(DetectState.Installed, StateOf(Comp(new DetectRule { type = "msi", guid = "3E1B916A-9E85-4FD0-A1D1-45175717C74B" })));
            Assert.Equal(DetectState.Missing, StateOf(Comp(new DetectRule { type = "msi", guid = "{00000000-0000-0000-0000-000000000001}" })));
            Assert.Equal(DetectState.Installed, StateOf(Comp(new DetectRule { type = "files", dir = "rules/a", files = new[] { "one.dll" } })));
            Assert.Equal(DetectState.Missing, StateOf(Comp(new DetectRule { type = "files", dir = "rules/a", files = new[] { "one.dll", "two.dll" } })));
            Assert.Equal(DetectState.Installed, StateOf(Comp(new DetectRule { type = "dir", dir = "rules", contains = "A" })));
            Assert.Equal(DetectState.Missing, StateOf(Comp(new DetectRule { type = "dir", dir = "rules", contains = "b" })));
            // Any one rule found is enough.
            Assert.Equal(DetectState.Installed, StateOf(Comp(new DetectRule { type = "file", file = "none.dll" }, new DetectRule { type = "file", file = "rule32.dll" })));
        }

        [Fact]
        public void WhatIsNotFoundIsManualOnDemandOrNotApplicableByTheComponentsOwnRules()
        {
            Component manual = Comp(); manual.install_type = "manual";
            Component onDemand = Comp(); onDemand.requires_game = true;
            Component otherOs = Comp(new DetectRule { type = "file", file = "KERNEL32.dll" }); otherOs.os_support = new[] { "no-such-os" };
            Component marker = Comp(); marker.install_type = "marker";
            Assert.Equal(DetectState.Manual, StateOf(manual));
            Assert.Equal(DetectState.OnDemand, StateOf(onDemand));
            Assert.Equal(DetectState.NotApplicable, StateOf(otherOs));
            Assert.Equal(DetectState.NotApplicable, StateOf(marker));

            ImportInfo game = new ImportInfo { ExePath = "/g/game.exe" };
            game.Imports.Add("openal32.dll");
            onDemand.detect_tokens = new[] { "openal32" };
            new Detector(AppPaths.LibraryRoot).DetectForGame(onDemand, game);
            Assert.Equal(DetectState.Missing, onDemand.state);
            Assert.StartsWith("缺失", onDemand.decision_reason);
        }
    }
}
