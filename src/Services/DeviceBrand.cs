/*
 * A plain enum of device brands, with Unknown as the default value 0.
 */
using Microsoft.Maui.Devices;

namespace liangleme.Services;

// 设备品牌枚举
public enum DeviceBrand
{
    Unknown,
    Xiaomi,
    Huawei,
    Oppo,
    Vivo,
    Google,
    Samsung,
    Other
}
