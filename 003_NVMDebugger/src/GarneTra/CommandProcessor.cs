/*
 * Keeps a table of named commands and runs them in two steps, each command pairing a parser
 * callback with an execution callback. ParseCommand passes the input through the debugger's MI
 * translation, looks up the first word, and stores the parsed parameters in a field.
 * ExecuteCommand then runs a command with those stored parameters and prints its translated
 * output. The calls must come in that order, using the lower-case name that ParseCommand returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GarneTra
{
    class CommandProcessor
    {
        Dictionary<String, Command> m_CommandSet = new Dictionary<String, Command>();
        /// <summary>
        /// Holds only the parameters from the latest ParseCommand; ExecuteCommand uses them
        /// whatever name it is given.
        /// </summary>
        Object[] m_CommandParametersForCommand;

        public CommandProcessor()
        {
        }

        public void AddCommand(String commandName, CommandParserCallback parserCallBackMethod, CommandExecutionCallback executeCallbackMethod)
        {
            // Names are lower-cased, so "Run" and "RUN" count as one command and adding the second
            // throws.
            commandName = commandName.ToLower(CultureInfo.CurrentCulture);

            if (m_CommandSet.ContainsKey(commandName))
            {
                throw new CommandAlreadyDefinedException("Command is already defined in the command set.");
            }

            Command newCommand = new Command(commandName, parserCallBackMethod, executeCallbackMethod);
            m_CommandSet.Add(commandName, newCommand);
        }

        public String ParseCommand(String commandString)
        {
            commandString = NVMDebugger.nvmDebugger.TranslateMICommand(commandString);
            // The split is used only to find the command name; the parser callback receives the
            // whole translated string.
            String[] com = commandString.Split(' ', '/');

            String commandName = com[0];
            String commandNameLC = commandName.ToLower(CultureInfo.CurrentCulture);
            Command currentCommand = null;

            if (!m_CommandSet.TryGetValue(commandNameLC, out currentCommand))
            {
                throw new CommandUndefinedException(commandName);
            }

            m_CommandParametersForCommand = currentCommand.ParseCommand(commandString);
            return commandNameLC;
        }

        public Boolean ExecuteCommand(String commandName)
        {
            Command executeCommand;
            // This lookup does not lower-case, so pass the name that ParseCommand returned.
            if (!m_CommandSet.TryGetValue(commandName, out executeCommand))
            {
                throw new CommandUndefinedException(commandName);
            }

            String[] commandOutput;
            executeCommand.ExecuteCommand(m_CommandParametersForCommand, out commandOutput);
            commandOutput = NVMDebugger.nvmDebugger.TranslateMICommandOutput(commandOutput);
            
            GlobalProperties.PrintOutput(commandOutput);
            return true;
        }

        public Boolean IsCommandExists(String commandName)
        {
            return m_CommandSet.ContainsKey(commandName);
        }
    }
}
