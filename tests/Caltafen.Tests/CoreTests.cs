/*
 * Drives the built interpreter end to end and checks text in the captured console output, the log
 * or the files produced. Each test either hands a script to Run.Script or writes .dkl files into a
 * fresh Run.Folder and starts Run.Caltafen with command-line switches. Several tests share the
 * Demo script, and a correct run of it gives an answer element with value 42. Test parallelization
 * is off for the whole assembly, so tests run one at a time. The autorun.cml that one test places
 * beside the shared executable therefore exists only while that test runs.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Caltafen.Tests
{
    /// <summary>
    /// The interpreter's jobs, run through the built Caltafen program.
    /// </summary>
    public class CoreTests
    {
        /// <summary>
        /// #! opens a code block and #$ returns to markup. The let and call lines become a dkli-let
        /// element under -parse, and when run they print hola to standard output. #&lt;n&gt; and
        /// #&lt;n*2&gt; interpolate into attributes, giving value 42 and double 84.
        /// </summary>
        const string Demo = @"page(title=""Demo"")
{
    #!
    let n = 6 * 7
    call print(""hola"")
    #$
    answer(value=""#<n>"" double=""#<n*2>"")
}
";

        /// <summary>
        /// -parse emits the parsed form without running it, so n appears as the expression 6*7
        /// rather than 42. -hide-log keeps the start banner out of the output.
        /// </summary>
        [Fact]
        public void RunOptions()
        {
            var parsed = Run.Script(Demo, "-parse", "-hide-log");
            Assert.Contains("<dkli-let var=\"n\" expression=\"6*7\" />", parsed);
            Assert.DoesNotContain("Iniciado", parsed);

            var folder = Run.Folder();
            File.WriteAllText(Path.Combine(folder, "prog.dkl"), Run.Header + Demo);
            var output = Run.Program(Run.Caltafen, folder, null, "prog.dkl", "-id:run7", "-output:out_@id.xml", "-log:log_@id.txt", "-hide-output", "-encoding:utf8");
            Assert.Contains("ID de ejecución: run7", output);
            Assert.DoesNotContain("<page", output);
            Assert.Contains("<answer value=\"42\"", File.ReadAllText(Path.Combine(folder, "out_run7.xml")));
            Assert.Contains("Output: out_run7.xml", File.ReadAllText(Path.Combine(folder, "log_run7.txt")));
            // An -output path is used as given, and the file is created even with a colon in its
            // name.
            Run.Program(Run.Caltafen, folder, null, "prog.dkl", "-output:" + Path.Combine(folder, "a:b.xml"), "-ninja");
            Assert.True(File.Exists(Path.Combine(folder, "a:b.xml")));

            // With -ninja the console carries only what the script printed: Demo yields exactly
            // hola and a newline, with neither log lines nor page XML.
            Assert.Equal("hola\n", Run.Script(Demo, "-ninja"));
        }

        /// <summary>
        /// Critical errors, such as adding text to a number, are printed even under -hide-log, and
        /// only -hide-critical silences them. A missing program file is reported by its name, and a
        /// truncated header r( yields code [110]. The unclosed a( in lines.dkl sits on its fifth
        /// line, counting the two blank lines, and is reported as [Ln= 5].
        /// </summary>
        [Fact]
        public void ErrorsArePrintedUnlessHidden()
        {
            Assert.Contains("Tipos no coinciden", Run.Script("r { #!\nlet x = \"a\" + 1\n#$\n}", "-hide-log"));
            Assert.DoesNotContain("Tipos", Run.Script("r { #!\nlet x = \"a\" + 1\n#$\n}", "-hide-log", "-hide-critical"));
            var folder = Run.Folder();
            Assert.Contains("No se puede encontrar el archivo none.dkl", Run.Program(Run.Caltafen, folder, null, "none.dkl"));
            Assert.Contains("[110]", Run.Script("r(", "-hide-log"));
            File.WriteAllText(Path.Combine(folder, "lines.dkl"), "r\n{\n\n\n  a(x=\"1\"\n}\n");
            Assert.Contains("[Ln= 5]", Run.Program(Run.Caltafen, folder, null, "lines.dkl", "-hide-log"));
        }

        /// <summary>
        /// -deps lists the includes under a ##Includes heading in tab-separated columns. A missing
        /// file appears with its name twice and Not found, instead of failing the run. Without
        /// -deps the same missing include is an error, unless -skip-not-found-includes drops it so
        /// that the enclosing r still renders.
        /// </summary>
        [Fact]
        public void DependencyScan()
        {
            var output = Run.Script("#include \"missing.dkl\"\nr { a(x=\"1\") }", "-deps");
            Assert.Contains("##Includes", output);
            Assert.Contains("prog.dkl\t", output);
            Assert.Contains("missing.dkl\tmissing.dkl\tNot found", output);
            Assert.Contains("No se puede encontrar el archivo missing.dkl", Run.Script("#include \"missing.dkl\"\nr { a(x=\"1\") }", "-hide-log"));
            Assert.Contains("<r>", Run.Script("r\n{\n#include \"missing.dkl\"\n a(x=\"1\")\n}", "-skip-not-found-includes", "-hide-log"));

            // -skip-all-includes leaves out part.dkl's content, so only own remains under r. With
            // -deps, part.dkl is still listed but not scanned further, so deep.dkl never appears.
            var folder = Run.Folder();
            File.WriteAllText(Path.Combine(folder, "part.dkl"), "#include \"deep.dkl\"\npart(x=\"1\")");
            File.WriteAllText(Path.Combine(folder, "prog.dkl"), "r\n{\n#include \"part.dkl\"\nown(y=\"2\")\n}");
            Assert.Contains("<r>\n  <own y=\"2\" />\n</r>", Run.Program(Run.Caltafen, folder, null, "prog.dkl", "-skip-all-includes", "-hide-log"));
            var deps = Run.Program(Run.Caltafen, folder, null, "prog.dkl", "-deps", "-skip-all-includes");
            Assert.Contains("prog.dkl\t", deps);
            Assert.Contains("part.dkl\t", deps);
            Assert.DoesNotContain("deep.dkl", deps);
        }

        /// <summary>
        /// The responses fed on standard input drive the stepping. Steps are shown only for the
        /// file named by -debugfile: with prog.dkl each step prints the next line and variable
        /// values such as n=42, and the run still produces the page. Naming other.dkl gives no
        /// prompts at all, even with empty input.
        /// </summary>
        [Fact]
        public void StepByStepDebugger()
        {
            var folder = Run.Folder();
            File.WriteAllText(Path.Combine(folder, "prog.dkl"), Run.Header + Demo);
            var output = Run.Program(Run.Caltafen, folder, "\n!\n\n\n", "prog.dkl", "-stepbystep", "-debugfile:prog.dkl", "-hide-log");
            Assert.Contains("prog.dkl Siguiente línea:", output);
            Assert.Contains("n=42", output);
            Assert.Contains("<answer value=\"42\"", output);
            var other = Run.Program(Run.Caltafen, folder, "", "prog.dkl", "-stepbystep", "-debugfile:other.dkl", "-hide-log");
            Assert.DoesNotContain("Siguiente", other);
        }

        /// <summary>
        /// With no arguments, the executable reads autorun.cml from its own directory, one argument
        /// per line: here the program path and -hide-log. The finally removes the file even if the
        /// assertion fails. The last assertion shows that without the file, starting with no
        /// arguments reports invalid arguments.
        /// </summary>
        [Fact]
        public void AutorunBesideTheProgram()
        {
            var folder = Run.Folder();
            var prog = Path.Combine(folder, "prog.dkl");
            File.WriteAllText(prog, Run.Header + Demo);
            var autorun = Path.Combine(Path.GetDirectoryName(Run.Caltafen), "autorun.cml");
            File.WriteAllLines(autorun, new[] { prog, "-hide-log" });
            try
            {
                Assert.Contains("<answer value=\"42\"", Run.Program(Run.Caltafen, folder, null));
            }
            finally { File.Delete(autorun); }
            Assert.Contains("Argumentos inválidos", Run.Program(Run.Caltafen, folder, null));
        }

        /// <summary>
        /// A single script covers each statement kind. a is 2, so the elseif branch prints two. The
        /// while loop raises i and breaks when i reaches 3, so i ends at 3. The for loop emits rows
        /// for k=0 and k=1. get reads the name field of the record built with new and set. text t
        /// joins its lines into holamundo. #def and #pattern declare show as syntax mapped to
        /// dkli-call.
        /// </summary>
        [Fact]
        public void Sentences()
        {
            var output = Run.Script(@"#def show(expression) ""dkli-call""
#pattern show ""show ( '&expression' )""
doc
{
  #!
  let a = 2
  if a == 1 { call print(""one"") }
  elseif a == 2 { call print(""two"") }
  else { call print(""other"") }
  let i = 0
  while i < 5
  {
    let i = i + 1
    if i == 3 { break }
  }
  for k = 0 ; k < 2 ; k + 1
  {
    #$
    row(k=""#<k>"")
    #!
  }
  repeat 2 { call write(""r"") }
  function sq ( x ) { return x * x }
  let r = sq(5)
  show ( write(sq(3)) )
  switch r
  {
    case 24 { call print(""24"") }
    case 25 { call print(""25"") }
    default { call print(""default"") }
  }
  new rec
  {
    set ""name"" = ""Ana""
    set ""age"" = 30
  }
  get nm = rec ""$name""
  text t
  {
    ""hola""
    ""mundo""
  }
  #$
  br()
  out(r=""#<r>"" i=""#<i>"" nm=""#<nm>"" t=""#<t>"")
}
", "-hide-log");
            // rr925 shows that write adds no newline. repeat writes r twice, show writes sq(3)=9,
            // and then r=sq(5)=25 selects case 25, whose print ends the line.
            Assert.Contains("two\n", output);
            Assert.Contains("rr925\n", output);
            Assert.Contains("<row k=\"0\" />\n  <row k=\"1\" />", output);
            Assert.Contains("<br />\n  <out r=\"25\" i=\"3\" nm=\"Ana\" t=\"holamundo\" />", output);
        }

        /// <summary>
        /// go calls a function and then runs its body, with the records that the function exposed
        /// bound under the given aliases: r1 as a and r2 as b. The nested go keeps its own binding.
        /// The inner body therefore prints inner before the outer body prints outer.
        /// </summary>
        [Fact]
        public void GoPastesItsBodyWithTheExposedVariables()
        {
            var output = Run.Script(@"#def that ""dkli-that""
#pattern that ""that""
#def expose(expr) ""dkli-expose""
#pattern expose ""expose '@expr'""
#def go(func, params, alias) ""dkli-go""
#pattern go ""go '$func' ( '&params' ) alias '@alias'""
doc
{
  #!
  function inner ( q )
  {
    new r2
    {
      set ""v"" = ""inner""
    }
    expose ""r2""
    that
  }
  function outer ( q )
  {
    new r1
    {
      set ""v"" = ""outer""
    }
    expose ""r1""
    that
  }
  go outer ( 1 ) alias ""r1:a""
  {
    go inner ( 1 ) alias ""r2:b""
    {
      get x = b ""$v""
      call print(x)
    }
    get y = a ""$v""
    call print(y)
  }
  #$
}", "-hide-log");
            Assert.Contains("inner\nouter\n", output);
        }

        /// <summary>
        /// #path adds lib to where includes are searched, so sub/part.dkl is found inside it.
        /// #redef replaces tag's earlier #def, so the element is written as entry. greeting,
        /// defined in the included file, can be used afterward in the including file.
        /// </summary>
        [Fact]
        public void Directives()
        {
            var folder = Run.Folder();
            Directory.CreateDirectory(Path.Combine(folder, "lib", "sub"));
            File.WriteAllText(Path.Combine(folder, "lib", "sub", "part.dkl"), "#def greeting \"hola\"\npart(from=\"lib\")");
            File.WriteAllText(Path.Combine(folder, "prog.dkl"), Run.Header + "#path \"" + Path.Combine(folder, "lib") + "\"\n#def tag \"item\"\n#redef tag \"entry\"\nr\n{\n#include \"sub/part.dkl\"\n#set \"k\" \"v\"\ntag(say=greeting)\n}");
            var output = Run.Program(Run.Caltafen, folder, null, "prog.dkl", "-hide-log");
            Assert.Contains("<part from=\"lib\" />", output);
            Assert.Contains("<entry say=\"hola\" />", output);
        }

        /// <summary>
        /// ScriptWithInput feeds Ana and then rest on standard input: input takes the first line,
        /// and stdin(10000) takes the rest, keeping its newline. isset gives 1 for a set name and 0
        /// otherwise, so s sums to 1. rise_error's code 77 is readable inside catch through
        /// last_error_code, and after pop_exception that code reads -1. dump_vars output includes
        /// name="Ana", and runcode renders its markup as q with a="1".
        /// </summary>
        [Fact]
        public void BuiltInFunctions()
        {
            var output = Run.ScriptWithInput("Ana\nrest\n", @"r
{
  #!
  call write(""w:"")
  call print(eval(""1+2""))
  let name = input(""?"")
  let p = ftext(""hi #<name>"")
  let s = isset(""name"") + isset(""nothing"")
  ref z = _null()
  let isn = isnull(z)
  let e = 0
  call rise_error(77, ""boom"")
  catch
  {
    let e = last_error_code()
    call pop_exception()
    let left = last_error_code()
  }
  let v = dump_vars()
  let c = runcode(""q(a=\""1\"")"")
  call write_utf8(""ñ\n"")
  let st = stdin(10000)
  #$
  out(p=""#<p>"" s=""#<s>"" isn=""#<isn>"" e=""#<e>"" left=""#<left>"" st=""#<st>"")
  #!
  call print(v)
  call print(c)
  #$
}
", "-hide-log");
            Assert.Contains("w:3\n", output);
            Assert.Contains("<out p=\"hi Ana\" s=\"1\" isn=\"1\" e=\"77\" left=\"-1\" st=\"rest\n\" />", output);
            Assert.Contains("name=\"Ana\"", output);
            Assert.Contains("<q a=\"1\" />", output);
            Assert.Contains("ñ\n", output);

            // Input that comes after stdin(ms) has given up goes to the next stdin.
            var folder = Run.Folder();
            // stdin(100) gives up before any input arrives, so b is empty and "gave up:" is
            // printed at once. The test reads that line before writing late, and the following
            // stdin() receives late with its newline.
            File.WriteAllText(Path.Combine(folder, "late.dkl"), Run.Header + "r\n{\n#!\nlet b = stdin(100)\ncall print(\"gave up:\" + b)\nlet c = stdin()\n#$\nout(c=\"#<c>\")\n}");
            var info = new System.Diagnostics.ProcessStartInfo(Run.Caltafen, "late.dkl -hide-log") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var p = System.Diagnostics.Process.Start(info))
            {
                Assert.EndsWith("gave up:", p.StandardOutput.ReadLine());
                p.StandardInput.Write("late\n");
                p.StandardInput.Close();
                Assert.Contains("<out c=\"late\n\" />", p.StandardOutput.ReadToEnd());
            }
        }

        /// <summary>
        /// fxml returns the markup already produced inside the current element, escaped when it is
        /// placed in an attribute. In the second script, the element bad fails on a division by
        /// zero. After the catch, fxml still contains bad, rendered as an empty element.
        /// </summary>
        [Fact]
        public void FxmlTakesOutputOfTheCurrentElement()
        {
            var output = Run.Script("r\n{\n box\n {\n  inner(a=\"1\")\n  #!\n  let x = fxml()\n  #$\n  got(x=\"#<x>\")\n }\n}", "-hide-log");
            Assert.Contains("<got x=\"&lt;inner a=&quot;1&quot; /&gt;\" />", output);
            output = Run.Script("r\n{\n box\n {\n  bad\n  {\n   #!\n   let z = 1 / 0\n   #$\n  }\n  #!\n  catch\n  {\n  }\n  let x = fxml()\n  #$\n  got(x=\"#<x>\")\n }\n}", "-hide-log");
            Assert.Contains("<got x=\"&lt;bad /&gt;\" />", output);
        }

        /// <summary>
        /// _new builds an object from a type name and constructor arguments. _map_function binds a
        /// method to a script name with a parameter type list, after which it is called through
        /// _invoke or directly, as with maxi. Member names passed to _get appear both with a $
        /// prefix (ParamName, Length, FullName) and without one (Source). Appending cd to ab gives
        /// a Length of 4, and Max(3, 9) gives 9.
        /// </summary>
        [Fact]
        public void DotNetInterop()
        {
            var output = Run.Script(@"r
{
  #!
  ref sb = _new(""System.Text.StringBuilder"", ""ab"")
  ref ex = _new(""System.ArgumentException"", ""msg"", ""pname"")
  let m = _map_function(-1, ""System.Text.StringBuilder"", ""Append"", ""sbappend"", ""System.String"", ""*"")
  call _invoke(sb, ""sbappend"", ""cd"")
  let len = _get(sb, ""$Length"")
  let m2 = _map_function(-1, ""System.Math"", ""Max"", ""maxi"", ""System.Decimal,System.Decimal"", ""#"")
  let mx = maxi(3, 9)
  call _set(ex, ""Source"", ""src"")
  ref t = _gettype(""System.String"")
  ref lib = _import_library(""Caltafen.dll"")
  #$
  out(pn=""#<_get(ex, \""$ParamName\"")>"" len=""#<len>"" mx=""#<mx>"" src=""#<_get(ex, \""Source\"")>"" t=""#<_get(t, \""$FullName\"")>"" lib=""#<lib>"")
}
", "-hide-log");
            Assert.Contains("<out pn=\"pname\" len=\"4\" mx=\"9\" src=\"src\" t=\"System.String\"", output);
            // The imported library handle is only checked to be non-empty when it is interpolated.
            Assert.DoesNotContain("lib=\"\"", output);
        }

        /// <summary>
        /// The main-template and lang settings, given through #set, make the model render through
        /// main.tpl instead of as XML. #&lt;ns&gt; reads the current element's attribute, while
        /// #&lt;!ns&gt; inside item.tpl still gives Demo from the classes element. ##foreach
        /// expands item.tpl once per class, and ##default supplies none for the unset label.
        /// ##first kind|b|name prints the name of the first child whose kind is b, here Beta.
        /// </summary>
        [Fact]
        public void Templates()
        {
            var folder = Run.Folder();
            File.WriteAllText(Path.Combine(folder, "model.dkl"), "#set \"dklgt/main-template\" \"main.tpl\"\n#set \"dklgt/lang\" \"es\"\nclasses(ns=\"Demo\")\n{\n class(name=\"Alpha\" kind=\"a\")\n class(name=\"Beta\" kind=\"b\")\n}\n");
            File.WriteAllText(Path.Combine(folder, "main.tpl"), "namespace #<ns> // #lang\n##foreach item.tpl>\n// b: ##first kind|b|name>\n");
            File.WriteAllText(Path.Combine(folder, "item.tpl"), "class #<name> in #<!ns> ##default:label=none> #<label>");
            var output = Run.Program(Run.Caltafen, folder, null, "model.dkl", "-hide-log");
            Assert.Contains("namespace Demo // es\n\nclass Alpha in Demo  none\nclass Beta in Demo  none\n// b: Beta", output);

            // #include ... WITH renders the model through gen.tpl, and the result is read back as
            // markup, so gen and its item children end up nested inside root. The process runs
            // from the temp directory, yet model.dkl and gen.tpl are still found next to prog.dkl.
            File.WriteAllText(Path.Combine(folder, "gen.tpl"), "gen(ns=\"#<ns>\")\n{\n##foreach genitem.tpl>\n}\n");
            File.WriteAllText(Path.Combine(folder, "genitem.tpl"), "item(name=\"#<name>\")");
            File.WriteAllText(Path.Combine(folder, "prog.dkl"), "root\n{\n#include \"model.dkl\" WITH \"gen.tpl\"\n}\n");
            output = Run.Program(Run.Caltafen, Path.GetTempPath(), null, Path.Combine(folder, "prog.dkl"), "-hide-log");
            Assert.Contains("<gen ns=\"Demo\">\n    <item name=\"Alpha\" />\n    <item name=\"Beta\" />", output);
            // The include target can also be written as a file URI.
            File.WriteAllText(Path.Combine(folder, "uri.dkl"), "root\n{\n#include \"" + new System.Uri(Path.Combine(folder, "model.dkl")) + "\" WITH \"gen.tpl\"\n}\n");
            Assert.Contains("<gen ns=\"Demo\">", Run.Program(Run.Caltafen, folder, null, "uri.dkl", "-hide-log"));
        }
    }
}
