/*
 * Filter setting of the particle counter, named by FilterSettingItem; the setting itself is sent as
 * a plain integer.
 */
namespace dradavio.Models;

public enum ParticleFilterSetting
{
}
