/*
 * Pairs a command name with two caller-supplied delegates: one turns a name into a parameter
 * array, and the other runs the command on those parameters, returning a result string plus output
 * lines.
 */
namespace GarneTra
{
    public delegate string CommandExecutionCallback(object[] parametersForCommand, out string[] commandOutput);
    public delegate object[] CommandParserCallback(string commandName);

    class Command
    {
        private CommandParserCallback m_ParserCallBack;
        private string m_CommandName;
        private CommandExecutionCallback m_ExecutionCallBack;

        public Command(string commandName, CommandParserCallback parserCallBackMethod, CommandExecutionCallback executionCallbackMethod)
        {
            m_CommandName = commandName;
            m_ParserCallBack = parserCallBackMethod;
            m_ExecutionCallBack = executionCallbackMethod;
        }

        public string CommandName
        {
            get { return m_CommandName; }
            set { m_CommandName = value; }
        }

        /// <summary>
        /// Hands the argument straight to the parser delegate given to the constructor, so that
        /// delegate alone decides what the parameters are.
        /// </summary>
        public object[] ParseCommand(string commandName)
        {
            return m_ParserCallBack(commandName);
        }

        /// <summary>
        /// Forwards to the execution delegate; commandExecutionOutput holds whatever that delegate
        /// assigns to its out parameter.
        /// </summary>
        public string ExecuteCommand(object[] commandParameters, out string[] commandExecutionOutput)
        {
            return m_ExecutionCallBack(commandParameters, out commandExecutionOutput);
        }
    }
}
