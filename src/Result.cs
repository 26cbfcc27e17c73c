/*
 * Carries an operation's outcome as a ResultState, a message and a typed value; SetError marks the
 * result NG and records the message, leaving Value as it was.
 */
namespace AutoUpdate
{
    public class Result<T>
    {
        protected ResultState m_State;
        protected string m_Message = "";
        protected T m_Value = default(T);

        public ResultState State
        {
            get { return m_State; }
            set { m_State = value; }
        }

        public string Message
        {
            get { return m_Message; }
            set { m_Message = value; }
        }

        public T Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        public void SetError(string message)
        {
            m_State = ResultState.NG;
            m_Message = message;
        }
    }
}
