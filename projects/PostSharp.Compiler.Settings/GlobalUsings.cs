// 095's ApplicationInfo names the JetBrains annotations without importing their namespace.
global using JetBrains.Annotations;
