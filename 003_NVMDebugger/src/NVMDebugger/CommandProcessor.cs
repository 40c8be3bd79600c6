using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace NVMDebugger
{
    /// <summary>   Represents a command. </summary> ///
    /// GDB commands are not case sensitive. The input command entered from the Command Window is converted to Lower case prior to parsing and executing it.    /// 
    internal class Command
    {
        /// <summary>   Handle to the command parser member function. </summary>
        private CommandParserCallback m_ParserCallBack = null;

        /// <summary>   Holds the name of this command. </summary> ///
        private string m_CommandName;

        /// <summary>   Handle to the command execution out member function. </summary>
        private CommandExecutionCallback m_ExecutionCallBack = null;

        /// <summary>   Initializes a new instance of the Command class. </summary>
        /// 
        /// <param name="commandName">                  Name of the command. </param>
        /// <param name="parserCallBackMethod">         Name of the command parser member function. </param>
        /// <param name="executionCallbackMethod">      Name of the command execution member function. </param>
        public Command(string commandName, CommandParserCallback parserCallBackMethod, CommandExecutionCallback executionCallbackMethod)
        {
            m_CommandName = commandName;
            m_ParserCallBack = parserCallBackMethod;
            m_ExecutionCallBack = executionCallbackMethod;
        }

        /// <summary>   Gets the name of the command. </summary> 
        public string CommandName
        {
            get { return m_CommandName; }
            set { m_CommandName = value; }
        }
        /// <summary>   Parse command. This function parses the command arguments and gets a list of parameters in a vector and returns the same. </summary>
        /// 
        /// <param name="commandName">  Name of the command. </param>
        /// 
        /// <returns>   Returns the parsed command options to be used along with the command during it's execution.    /// 
        public object[] ParseCommand(string commandName)
        {
            return (object[])(m_ParserCallBack(commandName));
        }

        /// <summary>   Execute command. This function calls into various modules. the command name is used to identify the module and call into the corresponding
        ///             module along with the corresponding command parameters. </summary>
        /// 
        /// <param name="commandParameters">        Parameters for the command. The parsed output obtained from the Parse Command function. </param> /// <param name="commandParameters">        /// 
        /// <param name="commandExecutionOutput">   [out] The command execution output. Output from the command, will be displayed in the Output Window. </param>
        /// 
        /// <returns>   If the command execution is fine, returns success else failure. </returns>
        public string ExecuteCommand(object[] commandParameters, out string[] commandExecutionOutput)
        {
            return (string)(m_ExecutionCallBack(commandParameters, out commandExecutionOutput));
        }

    } // class Command

    /// <summary>   Command processor class. Gets the input command string and calls into the respective modules to parse the command string and executes.    /// 
    internal class CommandProcessor
    {
        /// <summary>   The command parameters for the command. This value is obtained after parsing the command. </summary>
        private object[] m_CommandParametersForCommand;

        /// <summary>   The command set supported by NVM Debugger. </summary>
        private Dictionary<string, Command> m_CommandSet = new Dictionary<string, Command>();

        /// <summary>   Initializes a new instance of the CommandProcessor class. </summary>
        public CommandProcessor()
        {

        }

        /// <summary>   Adds a command to the set of supported commands. </summary>
        /// 
        /// <param name="commandName">              Name of the command. </param>
        /// <param name="parserCallBackMethod">     ParserCallBackMethod function Pointer. </param>
        /// <param name="executeCallbackMethod">    ExecutionCallBackMetho function Pointer. </param>
        public void AddCommand(string commandName, CommandParserCallback parserCallBackMethod, CommandExecutionCallback executeCallbackMethod)
        {
            commandName = commandName.ToLower(CultureInfo.CurrentCulture);
            if (m_CommandSet.ContainsKey(commandName)) throw new CommandAlreadyDefinedException("Command is already defined in the command set.");
            Command Command = new Command(commandName, parserCallBackMethod, executeCallbackMethod);
            m_CommandSet.Add(commandName, Command);
        }

        /// <summary>   Parse command. Translates the input command, looks it up in the command set and lets the associated handler parse its parameters.
        /// </summary>
        /// <exception cref="CommandUndefinedException">    Thrown when a Command Undefined error condition occurs. </exception>
        /// 
        /// <param name="commandString">    Input command string. </param>
        /// 
        /// <returns>   Returns the name of the NVM Debugger command. </returns>
        public string ParseCommand(string commandString)
        {
            commandString = NVMDebugger.nvmDebugger.TranslateMICommand(commandString);


            // Split the input string to get the Command and Command Options and arguments seperately.

            string[] commandArgumentList = commandString.Split(new char[] { ' ', '/' });
            string commandName = commandArgumentList[0];
            string lowerCaseCommandName = commandName.ToLower(CultureInfo.CurrentCulture);

            if (!m_CommandSet.TryGetValue(lowerCaseCommandName, out Command CommandObject))
            {
                throw new CommandUndefinedException(commandName);
            }
            m_CommandParametersForCommand = CommandObject.ParseCommand(commandString);
            return (lowerCaseCommandName); ;
        }

        /// <summary>   Executes the command with the parameters obtained by the last parse, translates its output and prints it.
        ///             </summary>
        ///
        /// <exception cref="CommandUndefinedException">    Thrown when a Command Undefined error condition occurs. </exception>
        /// 
        /// <param name="commandName">  Name of the command. </param>
        /// 
        /// <returns>   Returns TRUE for success of the operation. 
        ///             Any error would cause an exception to be thrown with the appropriate reason for the failure.
        ///             </returns>
        public bool ExecuteCommand(string commandName)
        {
            if (!m_CommandSet.TryGetValue(commandName, out Command CommandObject))
            {
                throw new CommandUndefinedException(commandName);
            }
            CommandObject.ExecuteCommand(m_CommandParametersForCommand, out string[] commandExecutionOutput);
            commandExecutionOutput = NVMDebugger.nvmDebugger.TranslateMICommandOutput(commandExecutionOutput);
            //Print the output
            GlobalProperties.PrintOutput(commandExecutionOutput);
            return true;
        }

        /// <summary>   Query if command 'commandName' exists. </summary>
        ///
        /// <param name="commandName">  Name of the command. </param>
        /// 
        /// <returns>   true if command exists, false if not. </returns>
        public bool IsCommandExists(string commandName)
        {
            return m_CommandSet.ContainsKey(commandName);
        }

    }
}
