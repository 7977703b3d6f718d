/*
 * Loads a component's markdown doc from resources embedded in the assembly that defines SxButton,
 * trying the short resource name first and the fully qualified name second. When neither exists it
 * returns a markdown error page listing the names tried and every resource in that assembly, so it
 * never returns null.
 */
using System.Reflection;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Models;

namespace BrinoRex.Admin.Services;

/// <summary>
/// 服务类，负责获取组件文档。
/// </summary>
public class DocService : ISxDocService
{
    private readonly Assembly _blazorAssembly = typeof(SxButton).Assembly;

    /// <inheritdoc />
    public string GetDoc(string componentName)
    {
        var candidates = new[]
        {
            $"Docs.{componentName}.md",
            $"BrinoRex.Blazor.Docs.{componentName}.md"
        };

        foreach (var resourcePath in candidates)
        {
            using var stream = _blazorAssembly.GetManifestResourceStream(resourcePath);
            if (stream != null)
            {
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
        }
            
        // 调试：列出所有可用的资源以帮助排查问题
        var resourceNames = _blazorAssembly.GetManifestResourceNames();
        var debugInfo = string.Join("\n- ", resourceNames);
        return $"# 文档未找到\n无法加载组件 {componentName} 的说明文档。\n\n**调试信息：**\n已尝试资源名：\n- {string.Join("\n- ", candidates)}\n\n当前程序集中的所有资源：\n- {debugInfo}";
    }
}
