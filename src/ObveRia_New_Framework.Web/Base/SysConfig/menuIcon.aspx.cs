/*
 * Shows and replaces the icon image for one menu entry, identified by the menuID request value. On
 * the first request, Page_Load reads that entry's stored file name from FSysMainMenuIcon and
 * points Image1 at it under the menuIcon folder. On upload, Button1_Click checks the file's type,
 * extension and size, then saves it to that same folder. It then inserts or updates the table row
 * and shows the new image. Both handlers report errors and results to the browser as startup alert
 * scripts.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

public class Base_SysConfig_menuIcon : System.Web.UI.Page
{
    protected System.Web.UI.WebControls.Image Image1;
    protected System.Web.UI.WebControls.FileUpload FileUpload1;
    protected System.Web.UI.WebControls.Button Button1;
    protected System.Web.UI.HtmlControls.HtmlForm form1;

    protected void Page_Load(object sender, EventArgs e)
    {
        // The lookup runs only on the first request, not on the upload postback, which sets Image1
        // itself.
        if (!IsPostBack)
        {
            // A missing menuID counts as empty, and an empty id skips the lookup, so Image1 keeps
            // its markup default.
            string menuID = Request["menuID"] == null ? "" : Request["menuID"];
            if (menuID != "")
            {
                string connStr = ConfigurationManager.ConnectionStrings["SysBase"].ConnectionString;
                using (System.Data.SqlClient.SqlCommand myCommand = new System.Data.SqlClient.SqlCommand("select * from FSysMainMenuIcon where iMenuID=@menuID"))
                {
                    myCommand.Parameters.AddWithValue("@menuID", menuID);
                    System.Data.SqlClient.SqlConnection myConnection = new System.Data.SqlClient.SqlConnection(connStr);
                    myCommand.Connection = myConnection;
                    try
                    {
                        myCommand.Connection.Open();
                        System.Data.DataTable tempDataTable = new DataTable();
                        // CloseConnection ties the connection's lifetime to the reader that Load
                        // consumes.
                        tempDataTable.Load(myCommand.ExecuteReader(CommandBehavior.CloseConnection));

                        if (tempDataTable.Rows.Count > 0)
                        {
                            // Only the first row is used. For example, a stored name "12home.png"
                            // gives /Base/imageUpload/images/menuIcon/12home.png.
                            Image1.ImageUrl = "/Base/imageUpload/images/menuIcon/" + tempDataTable.Rows[0]["sFileName"].ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Newlines are escaped so the message stays inside one JavaScript string
                        // literal.
                        ClientScript.RegisterStartupScript(this.GetType(), "", "<script>alert(\"" + ex.Message.Replace("\r\n", "\\r\\n").Replace("\n", "\\n") + "\")</script>");
                    }
                }
            }
        }
    }
    //上传
    protected void Button1_Click(object sender, EventArgs e)
    {
        if (FileUpload1.HasFile)
        {
            string sContentType = FileUpload1.PostedFile.ContentType.ToLower();
            // Both checks must pass: the lowercased MIME type contains "image" or "bmp", and the
            // lowercased extension is in the list. For example, "Icon.PNG" sent as image/png is
            // accepted.
            if ((sContentType.Contains("image") || sContentType.Contains("bmp")) && new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".ico" }.Contains(System.IO.Path.GetExtension(FileUpload1.FileName).ToLower()))
            {
                // The limit is 1024 * 10000 = 10,240,000 bytes.
                if (FileUpload1.PostedFile.ContentLength <= 1024 * 10000)
                {

                    string url_path = Server.MapPath("~/Base/imageUpload/images/menuIcon/");

                    string menuID = Request["menuID"] == null ? "" : Request["menuID"];
                    // The stored name is menuID followed by the client file name, and GetFileName
                    // keeps only the part after the last path separator. For example, menuID "7"
                    // and "a.png" give "7a.png".
                    string file_name = url_path + System.IO.Path.GetFileName(menuID + FileUpload1.FileName);
                    try
                    {
                        // The file is written before the database call, so if the SQL fails the
                        // saved file stays on disk and the error is alerted.
                        FileUpload1.SaveAs(file_name);
                        string connStr = ConfigurationManager.ConnectionStrings["SysBase"].ConnectionString;
                        using (System.Data.SqlClient.SqlCommand myCommand = new System.Data.SqlClient.SqlCommand())
                        {
                            // This is an upsert: an existing row gets only sFileName changed,
                            // while sFilePath is written only when a new row is inserted.
                            myCommand.CommandText = "if exists (select 1 from FSysMainMenuIcon where iMenuID=@menuID) " +
                                                    "begin " +
                                                    " update FSysMainMenuIcon set sFileName=@fileName where iMenuID=@menuID " +
                                                    "end " +
                                                    "else begin " +
                                                    "insert into FSysMainMenuIcon (iMenuID,sFileName,sFilePath) values (@menuID,@fileName,@filePath) " +
                                                    "end ";
                            myCommand.Parameters.AddWithValue("@menuID", menuID);
                            myCommand.Parameters.AddWithValue("@fileName", menuID + FileUpload1.FileName);
                            myCommand.Parameters.AddWithValue("@filePath", file_name);

                            using (System.Data.SqlClient.SqlConnection myConnection = new System.Data.SqlClient.SqlConnection(connStr))
                            {
                                myCommand.Connection = myConnection;
                                myCommand.Connection.Open();
                                myCommand.ExecuteNonQuery();
                            }
                            // This uses the same name stored in sFileName, so the URL matches what
                            // Page_Load builds on later visits.
                            Image1.ImageUrl = "/Base/imageUpload/images/menuIcon/" + menuID + FileUpload1.FileName;
                            ClientScript.RegisterStartupScript(this.GetType(), "", "<script>alert(\"上传成功！\")</script>");
                        }

                    }
                    catch (Exception ex)
                    {
                        ClientScript.RegisterStartupScript(this.GetType(), "", "<script>alert(\"" + ex.Message.Replace("\r\n", "\\r\\n").Replace("\n", "\\n") + "\")</script>");
                    }
                }
                else
                {
                    // The alert text says the file size cannot exceed 1M. The method returns
                    // without saving.
                    ClientScript.RegisterStartupScript(this.GetType(), "", "<script>alert(\"文件大小不能超过1M\")</script>");
                    return;
                }
            }
            else
            {
                // The alert text says the file format is incorrect. Nothing is saved.
                ClientScript.RegisterStartupScript(this.GetType(), "", "<script>alert(\"文件格式不正确！\")</script>");
                return;
            }


        }
    }
}
