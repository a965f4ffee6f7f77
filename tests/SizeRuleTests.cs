/*
 * Builds a RuleRegistry of size references for the "Gemelas" family and checks the verdicts
 * SizeRule gives one measurement or a series of energies, then the registry's refused and accepted
 * updates, version count, save and load through a temporary file, and revert. Each test makes its
 * own registry.
 */
using System.IO;
using LanneFen.Cortana;
using Xunit;

// The LanneFen size rules (G15's rules library): verdicts against a family's reference and within a series, and the
// registry's add, validated update, revert, save and load.
public class SizeRuleTests
{
    /// <summary>
    /// Height and width are fixed at 0.5 m and 0.4 m, so only the length differs between
    /// references.
    /// </summary>
    static SizeReference Gemelas(float length) =>
        new SizeReference { Family = "Gemelas", LengthM = length, HeightM = 0.5f, WidthM = 0.4f, Author = "QA", Basis = "medida" };

    /// <summary>
    /// Energy defaults to 6; series tests pass their own.
    /// </summary>
    static Measurement Measured(float length, int energy = 6) =>
        new Measurement { Family = "Gemelas", Energy = energy, LengthM = length, HeightM = 0.5f, WidthM = 0.4f };

    [Fact]
    public void AMeasurementIsJudgedAgainstItsFamilysReference()
    {
        var registry = new RuleRegistry();
        Assert.True(registry.AddFamily(Gemelas(1.2f), out _));
        Assert.Equal(Verdict.Ok, SizeRule.Evaluate(registry, Measured(1.21f)).Verdict);
        Assert.Equal(Verdict.Confirmed, SizeRule.Evaluate(registry, Measured(1.4f)).Verdict);
        // A family with no reference in the registry gets Suspicion, not Ok.
        Assert.Equal(Verdict.Suspicion, SizeRule.Evaluate(registry, new Measurement { Family = "Nemesis", LengthM = 1 }).Verdict);
    }

    [Fact]
    public void ASeriesMustKeepTheSizeOfItsFirstEnergy()
    {
        var registry = new RuleRegistry();
        // The registry stays empty, so the energy 8 length is judged against the energy 6 one: 1.2
        // against 1.2, then 1.5.
        Assert.Equal(Verdict.Ok, SizeRule.EvaluateSeries(registry, new[] { Measured(1.2f, 6), Measured(1.2f, 8) }).Verdict);
        Assert.Equal(Verdict.Confirmed, SizeRule.EvaluateSeries(registry, new[] { Measured(1.2f, 6), Measured(1.5f, 8) }).Verdict);
        // A single measurement has no second energy to compare with.
        Assert.Equal(Verdict.Suspicion, SizeRule.EvaluateSeries(registry, new[] { Measured(1.2f) }).Verdict);
    }

    [Fact]
    public void AnUpdateThatFailsItsValidationIsRefusedAndAPassedOneCanBeRevertedAndSaved()
    {
        var registry = new RuleRegistry();
        registry.AddFamily(Gemelas(1.2f), out _);
        // An existing family cannot be added again; changes go through UpdateFamily.
        Assert.False(registry.AddFamily(Gemelas(1.3f), out _));
        // A validator returning false leaves the reference at version 1.
        Assert.False(registry.UpdateFamily(Gemelas(1.3f), r => false, out _));
        Assert.Equal(1, registry.Get("Gemelas").Version);
        Assert.True(registry.UpdateFamily(Gemelas(1.3f), r => r.LengthM > 1, out _));
        Assert.Equal(2, registry.Get("Gemelas").Version);

        string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".tsv");
        // Saved after the update, so the loaded file holds 1.3.
        registry.Save(file);
        Assert.Equal(1.3f, RuleRegistry.Load(file).Get("Gemelas").LengthM);
        Assert.True(registry.Revert("Gemelas"));
        Assert.Equal(1.2f, registry.Get("Gemelas").LengthM);
        // With no earlier version left, a second revert returns false.
        Assert.False(registry.Revert("Gemelas"));
    }
}
