using BrateRix.Shared;
using FarLands;
using Xunit;

public class SettingsRulesTests
{
    static QualityValues Values(Quality q) => QualityPresets.Get(q);

    [Fact]
    public void QualityOnLoadKeepsOrAppliesTheSavedPreset()
    {
        // A saved preset whose values now match another preset is applied again.
        Assert.Equal(Quality.Medium, QualityPresets.OnLoad(Quality.Medium, Values(Quality.Low), out bool apply));
        Assert.True(apply);
        // Values that match the saved preset need nothing.
        Assert.Equal(Quality.High, QualityPresets.OnLoad(Quality.High, Values(Quality.High), out apply));
        Assert.False(apply);
        // A retired High keeps High and applies it.
        var retired = new QualityValues(6000f, 3500f, 2f, 128, true, 1500f, 2, 3500f);
        Assert.Equal(Quality.High, QualityPresets.OnLoad(Quality.High, retired, out apply));
        Assert.True(apply);
        // Saved Custom reports what the values match, without applying.
        Assert.Equal(Quality.Low, QualityPresets.OnLoad(Quality.Custom, Values(Quality.Low), out apply));
        Assert.False(apply);
    }

    [Fact]
    public void OldFileDefaultsGiveWayButChosenValuesStay()
    {
        Assert.Equal(180f, AirDefaults.OnOldFile(50f, 180f, AirDefaults.FormerNearHazeDistances));
        Assert.Equal(55f, AirDefaults.OnOldFile(55f, 180f, AirDefaults.FormerNearHazeDistances));
        Assert.Equal(0.6f, AirDefaults.OnOldFile(0.17f, 0.6f, AirDefaults.FormerFarLandsHazes));
    }

    [Fact]
    public void VisibilityIsCappedScaledAndClampedScale()
    {
        Assert.Equal(40000f, Visibility.Of(0f, 1f));
        Assert.Equal(40000f, Visibility.Of(float.NaN, float.NaN));
        Assert.Equal(400000f, Visibility.Of(0f, 50f));
        // Mistlands skips the clarity factor: 3.912 / 0.01.
        Assert.Equal(391.2f, Visibility.Of(0.01f, 1f, "Mistlands"), 2);
    }
}
