/*
 * A plain enum of theme modes; Light is the default value 0.
 */
namespace liangleme.Services;

// 模式枚举
public enum ThemeMode
{
    Light,
    Dark,
    System
}
