/*
 * Reads and writes callback points, which are stored as text blocks after the bone data. ParseMany
 * finds each CallbackPoint block, and Parse takes the quoted name and the frame number from its
 * body. GetString formats the same block shape back.
 */
using System.Text.RegularExpressions;

namespace TQ.Animation
{
	public class CallbackPoint
	{
		/// <summary>
		/// The doubled braces are string.Format escapes for the literal braces of the block.
		/// </summary>
		private const string CallbackPointTemplate =
			"CallbackPoint\r\n{{\r\n\tname = \"{0}\"\r\n\tframe = {1}\r\n}}\r\n";

		/// <summary>
		/// The greedy capture runs to the last quote on the line, since . does not match a newline.
		/// </summary>
		private static readonly Regex NameRegex = new Regex(@"name = \""(.*)\"""
			, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

		private static readonly Regex FrameRegex = new Regex(@"frame = (\d*)"
			, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

		/// <summary>
		/// The lazy capture takes the body up to the first closing brace.
		/// </summary>
		private static readonly Regex CallbackPointRegex = new Regex(@"CallbackPoint[^{]*\{([^}]*?)\}"
			, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

		public CallbackPoint(string identifier, int frame)
		{
			Identifier = identifier;
			Frame = frame;
		}

		public CallbackPoint(CallbackPoint callbackPoint)
			: this(callbackPoint.Identifier, callbackPoint.Frame)
		{
		}

		public string Identifier { get; set; }

		public int Frame { get; set; }

		public static CallbackPoint Parse(string buffer)
		{
			// A missing name yields an empty string, because a failed match's group value is
			// empty.
			var name = NameRegex.Match(buffer).Groups[1].Value;
			var framestr = FrameRegex.Match(buffer).Groups[1].Value;
			// The frame is -1 when no digits follow "frame = "; an over-long digit run makes
			// int.Parse throw.
			var frame = -1;
			if (framestr.Length > 0)
				frame = int.Parse(framestr);
			return new CallbackPoint(name, frame);
		}

		public string GetString()
		{
			return string.Format(CallbackPointTemplate, Identifier, Frame);
		}

		public static CallbackPoint[] ParseMany(string buffer)
		{
			var callbackpointMatches = CallbackPointRegex.Matches(buffer);
			var ret = new CallbackPoint[callbackpointMatches.Count];
			for (var i = 0; i < callbackpointMatches.Count; i++)
			{
				ret[i] = Parse(callbackpointMatches[i].Groups[1].Value);
			}
			return ret;
		}
	}
}
