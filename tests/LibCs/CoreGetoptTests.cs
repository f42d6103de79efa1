using System.Collections.Generic;
using System.Linq;
using VeldaNix.LibCs;
using Xunit;

namespace VeldaNix.Tests.LibCs
{
    public class CoreGetoptTests
    {
        // Optstrings of the two CLI bases (DrariLioToolCLI, DrariLioProgram) while -v still took a required level, 'C::' repeated as they have it.
        const string ToolCliOptstring = "lLi:n:p::P::U:A:bqC::D::TN::S:v:hVBC::";
        const string DrariLioProgramOptstring = "lLi:n:pPU:A:bqC::DTN::S:v:hVBC::";

        static readonly LongOpt[] Longs =
        {
            new LongOpt("list", Argument.No, null, 'l'),
            new LongOpt("list-det", Argument.No, null, 'L'),
            new LongOpt("list-details", Argument.None, null, 'L'),
            new LongOpt("index", Argument.Required, null, 'i'),
            new LongOpt("network", Argument.Optional, null, 'N'),
            new LongOpt("verbose", Argument.Maybe, null, 'v'),
            new LongOpt("auth-user", Argument.Required, null, 'U'),
            new LongOpt("virtual", Argument.No, null, 266),
        };

        static List<string> Run(string optstring, string[] args, out Getopt g)
        {
            g = new Getopt("tool", args, optstring, Longs) { Opterr = false };
            var seen = new List<string>();
            int c;
            while ((c = g.getopt()) != -1)
                seen.Add(c + "=" + (g.Optarg ?? "null"));
            return seen;
        }

        [Fact]
        public void ParsesCliOptionsAndMovesPositionalsToOptind()
        {
            string[] args = { "pos1", "-i", "2", "--network=127.0.0.1", "-v", "4", "pos2", "--auth-user", "00FF", "-p3", "-C", "--virt", "--", "-x" };
            Getopt g;
            var seen = Run(ToolCliOptstring, args, out g);
            Assert.Equal(new[] { "105=2", "78=127.0.0.1", "118=4", "85=00FF", "112=3", "67=null", "266=null" }, seen);
            Assert.Equal(new[] { "pos1", "pos2", "-x" }, args.Skip(g.Optind));
        }

        [Theory]
        [InlineData(ToolCliOptstring, "--network host", "78=null", "host")]   // optional long arg only with '='
        [InlineData(ToolCliOptstring, "--index 7", "105=7", "")]              // required long arg from the next word
        [InlineData(ToolCliOptstring, "-p=1", "112==1", "")]                  // callers strip the '='
        [InlineData(DrariLioProgramOptstring, "-p 3", "112=null", "3")]               // DrariLioProgram: -p takes no argument
        [InlineData(ToolCliOptstring, "--list-de", "76=null", "")]            // prefix shared by options with the same val
        [InlineData(ToolCliOptstring, "--li", "63=null", "")]                 // ambiguous prefix
        [InlineData(ToolCliOptstring, "--bogus a", "63=null", "a")]
        [InlineData(ToolCliOptstring, "-Z", "63=null", "")]
        [InlineData(ToolCliOptstring, "--list=1", "63=null", "")]
        [InlineData(ToolCliOptstring, "-i", "63=null", "")]                   // missing required argument
        public void HandlesArgumentsAndErrors(string optstring, string line, string first, string rest)
        {
            string[] args = line.Split(' ');
            Getopt g;
            var seen = Run(optstring, args, out g);
            Assert.Equal(first, seen[0]);
            Assert.Equal(rest, string.Join(" ", args.Skip(g.Optind)));
        }
    }
}
