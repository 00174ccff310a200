using dradavio.Models;

namespace dradavio.ViewModels;

/// <summary>
/// Option item for ParticleCANAutoDefault combo box.
/// </summary>
public record ParticleCANAutoDefaultItem(string Label, ParticleCANAutoDefault Value);

/// <summary>
/// Option item for ParticleAlarmMode combo box.
/// </summary>
public record AlarmModeItem(string Label, ParticleAlarmMode Value);

/// <summary>
/// Option item for ParticleFilterSetting combo box.
/// </summary>
public record FilterSettingItem(string Label, ParticleFilterSetting Value);
