// Stand-in for CheckUnit.exe, the product's tool that turns a payload into its installed file
// (`CheckUnit <input> <output>`). The stand-in payloads are stored plain, so it writes the output
// from the input as it is.
using System.IO;

class CheckUnit
{
	static void Main(string[] args)
	{
		File.WriteAllBytes(args[1], File.ReadAllBytes(args[0]));
	}
}
