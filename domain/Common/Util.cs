using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Card.Common
{
    public static class Util
    {
        /// <summary>
        /// Runs the action once per block of at most blockSize consecutive items; nothing runs for
        /// an empty sequence.
        /// </summary>
        public static void RunByBlocks<T>(IEnumerable<T> args, int blockSize, Action<IEnumerable<T>> action)
        {
            var block = new List<T>();
            foreach (var arg in args)
            {
                block.Add(arg);
                if (block.Count >= blockSize)
                {
                    action(block);
                    block = new List<T>();
                }
            }
            if (block.Count > 0)
            {
                action(block);
            }
        }

        /// <summary>
        /// Formats the message with its parameters and appends the suffix; a null message stays null.
        /// </summary>
        public static string GetMessage(string message, object[] parameters, string suffix = null)
        {
            if (message == null)
            {
                return null;
            }
            var text = parameters == null || parameters.Length == 0 ? message : string.Format(message, parameters);
            return text + suffix;
        }
    }
}
