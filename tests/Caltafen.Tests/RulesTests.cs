using System.Globalization;
using System.IO;
using System.Text;
using Xunit;

namespace Caltafen.Tests
{
    /// <summary>
    /// Rules the interpreter's jobs rest on: the expression engine, error handling, records,
    /// runtime includes and the mended slips.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Both quote styles and C-style escapes are on, so single-quoted strings and sequences
        /// like \' and \n work in the cases below.
        /// </summary>
        static DataItem Eval(string expression)
        {
            var engine = new Engine { Expression = expression, UsarSimpleYDobleComilla = true, UsarEscapeEstiloC = true };
            return engine.EVal();
        }

        [Fact]
        public void Expressions_PrecedenceTypesAndErrors()
        {
            Assert.Equal(7m, Eval("1 + 2 * 3").NumericValue);
            Assert.Equal(9m, Eval("(1 + 2) * 3").NumericValue);
            Assert.Equal(1m, Eval("2 > 1 && 3 >= 3").NumericValue);
            // Comparisons and logical operators yield the numbers 1 and 0, and 0 counts as false
            // in ||.
            Assert.Equal(0m, Eval("2 < 1 || 0").NumericValue);
            Assert.Equal("ab'\n", Eval("\"a\" + 'b' + \"\\'\\n\"").StringValue);
            Assert.Equal(1m, Eval("\"x\" == 'x'").NumericValue);
            Assert.Equal("Tipos no coinciden", Eval("\"a\" + 1").Message);
            Assert.True(Eval("\"a\" * \"b\"").IsError);
            Assert.True(Eval("1 / 0").IsError);
            Assert.Equal("Error 2 - Se esperaba paréntesis de cierre", Eval("(1 + 2").Message);
            Assert.Equal("Error 2 - Cadena sin terminar, falta delimitador", Eval("\"abc").Message);
            Assert.Contains("no reconocida", Eval("nofunc(1)").Message);
            // Arithmetic binds tighter than ==, so 2 * 3 - 5 = 1 and 1 == 1 gives 1.
            Assert.Equal(1m, Eval("1 == 2 * 3 - 5").NumericValue);
            Assert.True(Eval("1 + ()").IsError);
            // A real tab and newline inside a literal are kept as they are.
            Assert.Equal("a\tb\nc", Eval("\"a\tb\nc\"").StringValue);
            var culture = CultureInfo.CurrentCulture;
            // de-DE uses a comma as its decimal separator, so 1.5 must still read as one and a
            // half. The finally block restores the culture so other tests are not affected.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { Assert.Equal(2.5m, Eval("1.5 + 1").NumericValue); }
            finally { CultureInfo.CurrentCulture = culture; }

            // Tree returns null on an unclosed parenthesis. The same instance works again after
            // Expression is replaced and Init is called again.
            var grammatic = new eGrammatic(new Lexer("(1 + 2").Tokens());
            grammatic.Init();
            Assert.Null(grammatic.Tree());
            grammatic.Expression = new Lexer("1 + 2").Tokens();
            grammatic.Init();
            Assert.NotNull(grammatic.Tree());
        }

        [Fact]
        public void Templates_DefaultsFollowTheMarkAndAnOpenMarkStays()
        {
            var folder = Run.Folder();
            // The $$default mark gives label its fallback "none". The unclosed "$<open" is copied
            // through as literal text.
            File.WriteAllText(Path.Combine(folder, "t.tpl"), "$$default:label=none>[$<label>] $<open");
            var processor = new Processor { Mark = '$' };
            processor.Build(new SourceObject(), Path.Combine(folder, "t.tpl"), Path.Combine(folder, "t.out"), Encoding.UTF8);
            Assert.Equal("[none] $<open", processor.Result);
        }

        [Fact]
        public void ExceptionHandler_SkipsUntilHandledAndUnhandledStopsTheRun()
        {
            // After the first error, statements are skipped up to catch, and the handler runs. The
            // second error is unhandled: it is logged with its file and line, and the run stops
            // before r is written.
            var output = Run.Script("r\n{\n#!\nlet a = 1 / 0\ncall print(\"skipped\")\ncatch { call print(\"handled\") }\ncall print(\"after\")\nlet b = \"x\" + 1\n#$\n}", "-hide-log");
            Assert.DoesNotContain("skipped", output);
            Assert.Contains("handled\nafter\n", output);
            Assert.Contains("{1} Error en expresión: Tipos no coinciden [prog.dkl][Ln= ", output);
            Assert.DoesNotContain("<r", output);

            // An error inside a function reaches the caller's catch. After pop_exception,
            // last_error_code reads -1.
            output = Run.Script("r\n{\n#!\nfunction bad ( q )\n{\nlet z = q / 0\n}\nlet r = bad(1)\ncatch\n{\ncall pop_exception()\nlet left = last_error_code()\n}\n#$\nout(left=\"#<left>\")\n}", "-hide-log");
            Assert.Contains("<out left=\"-1\" />", output);
        }

        [Fact]
        public void Records_PathsAndTypedReads()
        {
            var output = Run.Script(@"r
{
  #!
  new rec
  {
    set ""a"" = 1
  }
  new inner
  {
    set ""v"" = 5
  }
  using rec
  {
    set ""child*"" = inner
  }
  get v = rec ""#child/v""
  get s = rec ""$a""
  #$
  out(v=""#<v>"" s=""#<s>"")
}", "-hide-log");
            // '/' walks into the record set through "child*", and the '#' and '$' prefixes choose
            // how the value is read.
            Assert.Contains("<out v=\"5\" s=\"1\" />", output);
            output = Run.Script("r { #!\nnew rec { set \"a\" = 1 }\nget m = rec \"nope\"\n#$\n}", "-hide-log");
            Assert.Contains("No se encuentra el atributo miembro 'nope'", output);
        }

        [Fact]
        public void Switch_CaseAndDefaultOutsideASwitchGiveTheirMessage()
        {
            // case and default each have their own message outside a switch, and set needs a
            // record body.
            Assert.Contains("La sentencia 'default' debe estar dentro de un bloque 'switch'", Run.Script("r { #!\ndefault { call print(1) }\n#$\n}", "-hide-log"));
            Assert.Contains("La sentencia 'case' debe estar dentro de un bloque 'switch'", Run.Script("r { #!\ncase 1 { call print(1) }\n#$\n}", "-hide-log"));
            Assert.Contains("La expresión debe estar dentro del cuerpo", Run.Script("r { #!\nset \"a\" = 1\n#$\n}", "-hide-log"));
        }

        [Fact]
        public void RuntimeInclude_RunsTheFileOnceEachTime()
        {
            var folder = Run.Folder();
            File.WriteAllText(Path.Combine(folder, "part.dkl"), Run.Header + "p\n{\n#!\ncall write(\"x\")\n#$\n}");
            File.WriteAllText(Path.Combine(folder, "prog.dkl"), Run.Header + "r\n{\n#!\nrepeat 3\n{\ninclude \"part.dkl\"\n}\ncall print(\"|\")\n#$\n}");
            // The include runs on every pass of repeat 3, giving three x. With -skip-all-includes,
            // nothing comes before "|".
            Assert.Contains("xxx|", Run.Program(Run.Caltafen, folder, null, "prog.dkl", "-hide-log"));
            Assert.StartsWith("|\n", Run.Program(Run.Caltafen, folder, null, "prog.dkl", "-hide-log", "-skip-all-includes"));
        }
    }
}
