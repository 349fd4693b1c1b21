// Stand-in for DotNetScripting, an outside scripting library that no registry serves: only the
// members that Framework.DACCreator calls, compiling through System.CodeDom.Compiler.
using System.CodeDom.Compiler;
using System.Collections;
using System.Reflection;

namespace DotNetScripting
{
  public enum LanguageType
  {
    csharp,
    jscript,
    visualbasic,
    visualj,
    managedc
  }

  public class DotNetScriptEngineError
  {
    public string error;
    public int line;
    public int column;
  }

  public class DotNetScriptEngine
  {
    /// <summary>
    /// The errors of the last failed compilation; static, so callers clear it themselves.
    /// </summary>
    public static ArrayList ErrorMessages = new ArrayList();
    private Assembly generatedAssembly = null;

    public Assembly GeneratedAssembly
    {
      get { return generatedAssembly; }
    }

    /// <summary>
    /// Compiles code to the library file assemblyPath with the referenced assemblies; the provider
    /// is the one registered for the language's name, so languages with none end in an exception.
    /// </summary>
    public bool Compile(string assemblyPath, string code, ArrayList assemblies, LanguageType languageType)
    {
      CodeDomProvider provider = CodeDomProvider.CreateProvider(languageType.ToString());
      CompilerParameters parameters = new CompilerParameters();
      parameters.OutputAssembly = assemblyPath;
      if (assemblies != null)
      {
        foreach (string assembly in assemblies)
        {
          parameters.ReferencedAssemblies.Add(assembly);
        }
      }
      CompilerResults results = provider.CompileAssemblyFromSource(parameters, code);
      foreach (CompilerError compilerError in results.Errors)
      {
        if (compilerError.IsWarning) continue;
        DotNetScriptEngineError error = new DotNetScriptEngineError();
        error.error = compilerError.ErrorText;
        error.line = compilerError.Line;
        error.column = compilerError.Column;
        ErrorMessages.Add(error);
      }
      if (results.Errors.HasErrors)
      {
        return false;
      }
      generatedAssembly = results.CompiledAssembly;
      return true;
    }
  }
}
