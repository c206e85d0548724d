/*
 * Holds one outgoing mail message and stores it as a row of the WFMAIL table, using the
 * SqlConnection and transaction supplied by WFContext. Static helpers read every row into a
 * DataTable and delete a row by its ID.
 */
using System.Text;

using System.Data;
using System.Data.SqlClient;

namespace ZenteVex.WorkFlow
{
public class WFMail
{
	private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.WorkFlow.WorkFlowDef",
																					   System.Reflection.Assembly.GetExecutingAssembly());
	
	private string	_host;
	private string	_recipient;
	private string	_sender;
	private string	_subject;
	private string	_body;
	private string	_style;
	
	public WFMail(string	host, string recipient, string sender, string subject, string body, string style) {
		_host = host;
		_recipient = recipient;
		_sender = sender;
		_subject = subject;
		_body = body;
		_style = style;
	}	
	
	public void store(WFContext context)
	{
		string pattern = "insert into WFMAIL (MailServer, Recipient, Sender, Body, Subject, Style) " +
				" VALUES( @MailServer, @Recipient,  @Sender, @Body, @Subject, @Style) ";
		SqlCommand cmd = new SqlCommand(pattern, context.getConn());
		// Enlisting in the context's transaction lets the insert commit or roll back with the rest
		// of that unit of work.
		cmd.Transaction = context.getTransaction();
		// Parameters are bound by name, so their order need not match the VALUES list, where Body
		// comes before Subject.
		cmd.Parameters.Add("@MailServer", _host);
		cmd.Parameters.Add("@Recipient", _recipient);		
		cmd.Parameters.Add("@Sender", _sender);		
		cmd.Parameters.Add("@Subject", _subject);
		cmd.Parameters.Add("@Body", _body);
		cmd.Parameters.Add("@Style", _style);
			
		int ret = cmd.ExecuteNonQuery();
		// Zero affected rows is reported as WFException.
		if (ret < 1)
			throw new WFException(rm.GetString("WFMail.CouldNotInsertRow"));
			
	}

    public static DataTable queryAll(WFContext context)
    {
    	string sql = "select * from WFMAIL";
		SqlCommand cmd = new SqlCommand(sql, context.getConn());
		SqlDataAdapter da = new SqlDataAdapter(cmd);
    	DataSet ds = new DataSet();
    	da.Fill(ds);
    	// The query returns a single result set, so the first table holds all rows.
    	return ds.Tables[0];
    }

	public static void delete(WFContext context, long id)
	{
		string sql = "delete from WFMAIL where ID=" + id.ToString();
		SqlCommand cmd = new SqlCommand(sql, context.getConn());
		// The affected count is not checked, so an unknown ID deletes nothing and raises no error.
		cmd.ExecuteNonQuery();
	}

}

}
