/*
 * A plain enum of battery modes, numbered from 0 in declared order.
 */
using Microsoft.Maui.Devices;

namespace liangleme.Services;

// 电池模式枚举
public enum BatteryMode
{
    Normal,
    LowBattery,
    Charging,
    PowerSaving
}
