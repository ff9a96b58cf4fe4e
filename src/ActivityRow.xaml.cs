/*
 * Shows one CRM activity as a row and loads its parties and attachment flag in the background.
 * Init stores the activity and its metadata, then fills the icon, subject, owner, date and status
 * image. For email, phone call, letter, fax, appointment and custom activity types, Init also
 * starts an asynchronous Retrieve of the party columns. Retrive_Callback keeps the result in
 * activityParties, shows the From and To text on the UI thread, and then starts an attachment
 * query whose callback reveals ImageAttachment. Init must run before Subject, Date, From, To or
 * Description are read, because each of them reads the activity field.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Browser;
using OBDEZA.CRM.Summary.CrmSdk;

namespace OBDEZA.CRM.Summary
{
    public partial class ActivityRow : UserControl
    {

        private Entity activity;
        private EntityMetadata activityMetadata;
        /// <summary>
        /// Stays null until Retrive_Callback runs, so From and To read before then fall into their
        /// catch blocks; From then gives the owner name, and To keeps only the regarding name.
        /// </summary>
        private Entity activityParties = null;

        public ActivityRow()
        {
            InitializeComponent();
        }

        public string Subject
        {
            get
            {
                return activity.GetAttributeValue<string>("subject");
            }

        }

        /// <summary>
        /// Uses the first of actualend, scheduledend or createdon that is present, converted to
        /// local time and shown as short date, a space and short time.
        /// </summary>
        public string Date
        {
            get
            {
                if (activity.Attributes.ContainsKey("actualend"))
                {
                    return activity.GetAttributeValue<DateTime>("actualend").ToLocalTime().ToShortDateString() + " " + activity.GetAttributeValue<DateTime>("actualend").ToLocalTime().ToShortTimeString();
                }
                else if (activity.Attributes.ContainsKey("scheduledend"))
                {
                    return activity.GetAttributeValue<DateTime>("scheduledend").ToLocalTime().ToShortDateString() + " " + activity.GetAttributeValue<DateTime>("scheduledend").ToLocalTime().ToShortTimeString();
                }
                else
                {
                    return activity.GetAttributeValue<DateTime>("createdon").ToLocalTime().ToShortDateString() + " " + activity.GetAttributeValue<DateTime>("createdon").ToLocalTime().ToShortTimeString();
                }
            }

        }

        public string From
        {
            get
            {
                try
                {
                    // Any exception here sends control to the owner-name fallback, including
                    // First() on an empty party list or a null activityParties.
                    var activityParty = activityParties.GetAttributeValue<EntityCollection>("from").Entities.First();
                    if (activityParty.Attributes.ContainsKey("partyid"))
                    {
                        return activityParty.GetAttributeValue<EntityReference>("partyid").Name;
                    }
                    else
                    {
                        return activityParty.GetAttributeValue<string>("addressused");
                    }
                }
                catch 
                {
                    return activity.GetAttributeValue<EntityReference>("ownerid").Name;
                }

            }

        }

        /// <summary>
        /// Builds a list of "Name, " entries from the to, required attendee and optional attendee
        /// parties, then the regarding record, skipping names already in the list. Example: to = A,
        /// B and regarding = A gives "A, B, ", which is trimmed to "A, B".
        /// </summary>
        public string To
        {
            get
            {
                string to = string.Empty;

                try
                {
                    var to_activityPartyList = activityParties.GetAttributeValue<EntityCollection>("to");
                    foreach (var activityParty in to_activityPartyList.Entities)
                    {

                        to = GetActivityPartyString( to,  activityParty);

                    }
                }
                catch
                { }

            
                // The required and optional attendees share one try, so an exception on the
                // required list also skips the optional list.
                try
                {
                    var requiredattendees = activityParties.GetAttributeValue<EntityCollection>("requiredattendees");
                    foreach (var activityParty in requiredattendees.Entities)
                    {
                        to = GetActivityPartyString( to, activityParty);
                       
                    }

                     var optionalattendees = activityParties.GetAttributeValue<EntityCollection>("optionalattendees");
                     foreach (var activityParty in optionalattendees.Entities)
                     {
                         to = GetActivityPartyString(to, activityParty);

                     }
                }
                catch
                { }

                if (activity.Attributes.ContainsKey("regardingobjectid"))
                {
                    if (to.IndexOf(activity.GetAttributeValue<EntityReference>("regardingobjectid").Name + ", ") == -1)
                    {
                        to += activity.GetAttributeValue<EntityReference>("regardingobjectid").Name;
                        to += ", ";
                    }

                }
               
                // Each entry ends in ", ", so removing the last two characters drops only the
                // final separator; an empty string is left as is.
                if (to != string.Empty)
                {
                    to = to.Substring(0, to.Length - 2);
                }

                return to;
            }

        }

        /// <summary>
        /// Returns the accumulated string with one party appended. A resolved party adds its name
        /// only when "Name, " is not already in the string; a party without partyid always adds its
        /// raw addressused value.
        /// </summary>
        private static string GetActivityPartyString(string to, Entity activityParty)
        {
            if (activityParty.Attributes.ContainsKey("partyid"))
            {
                if (to.IndexOf(activityParty.GetAttributeValue<EntityReference>("partyid").Name + ", ") == -1)
                {
                    to += activityParty.GetAttributeValue<EntityReference>("partyid").Name;
                    to += ", ";
                }
            }
            else
            {
                to += activityParty.GetAttributeValue<string>("addressused");
                to += ", ";
            }
            return to;
        }

        public string Description
        {
            get
            {
                // For emails, a line break is inserted before each <br and </p tag, so that
                // paragraph and line breaks survive when StripHTML removes the tags.
                if (activityMetadata.LogicalName.ToLower() == "email" && activity.GetAttributeValue<string>("description") != null)
                {
                    return StripHTML(activity.GetAttributeValue<string>("description").Replace("<br", "\r\n<br").Replace("</p", "\r\n</p"));

                }
                else
                {
                    return activity.GetAttributeValue<string>("description");
                }

            }

        }

        /// <summary>
        /// Reduces HTML to plain text. If a &lt;body&gt;…&lt;/body&gt; block matches
        /// (case-insensitive, lazy), only that block is stripped; otherwise the whole string is.
        /// Example: "&lt;p&gt;Hi\r\n&lt;/p&gt;&lt;p&gt;Bye\r\n&lt;/p&gt;" becomes "Hi\r\nBye" after
        /// tag removal and Trim.
        /// </summary>
        private string StripHTML(string str)
        {

            string bodyPattern = @"(?m)<body[^>]*>(\w|\W)*?</body[^>]*>";
            string tagPattern = @"<[^>]*>";

            string realText = string.Empty;
            
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(str, bodyPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Groups[0] holds the whole match, and its Value is empty when nothing matched, which
            // selects the fallback at the next check.
            realText = m.Groups[0].Value;

            var stripedHtml = string.Empty;

 

            if (realText != string.Empty)
            {
                stripedHtml = System.Text.RegularExpressions.Regex.Replace(realText, tagPattern, string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            else
            {
                stripedHtml = System.Text.RegularExpressions.Regex.Replace(str, tagPattern, string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }

            // Shrinks runs of blank lines left by removed tags. The four-CRLF pattern is replaced
            // before the three-CRLF one.
            stripedHtml = stripedHtml.Replace("\r\n\r\n\r\n\r\n", "\r\n\r\n").Replace("\r\n\r\n\r\n", "\r\n\r\n");

            // Entities are decoded only after tags are removed, so encoded text such as &lt;b&gt;
            // stays as text and is not stripped as a tag.
            stripedHtml = HttpUtility.HtmlDecode(stripedHtml);

            return stripedHtml.Trim();
        }

 
        /// <summary>
        /// Call once per row before it is shown; it sets the fields that every property and
        /// callback here reads.
        /// </summary>
        public void Init(Entity activity, EntityMetadata activityMetadata)
        {
            this.activity = activity;
            this.activityMetadata = activityMetadata;

            // Built-in types use an embedded icon named by the type code. Custom types use a
            // generic embedded icon, or their own small icon web resource loaded from the server
            // by absolute URL.
            if (activityMetadata.IsCustomEntity == false)
            {
                ImageIcon.Source = new BitmapImage(new Uri("/OBDEZA.CRM.Summary;component/imgs/ico_16_" + activityMetadata.ObjectTypeCode + ".png", UriKind.Relative));
            }
            else
            {
                if (activityMetadata.IconSmallName == null)
                {
                    ImageIcon.Source = new BitmapImage(new Uri("/OBDEZA.CRM.Summary;component/imgs/ico_16_CustomActivity.png", UriKind.Relative));
                }
                else
                {

                    ImageIcon.Source = new BitmapImage(new Uri(SilverlightUtility.GetServerBaseUrl() + "/WebResources/" + activityMetadata.IconSmallName, UriKind.Absolute));
                }
            }


            TextBlockSubject.Text = this.Subject;
            // The owner name is only a first value; for types that pass the check below,
            // Retrive_Callback replaces it with the From and To text.
            TextBlockOwner.Text = activity.GetAttributeValue<EntityReference>("ownerid").Name;
            TextBlockDate.Text = this.Date;

            // State 1 shows the done image and state 2 the canceled image; 0 and any other value
            // leave ImageStatus unchanged.
            switch (activity.GetAttributeValue<OptionSetValue>("statecode").Value)
            {
                case 0:
                    break;
                case 1:
                    ImageStatus.Source = new BitmapImage(new Uri("/OBDEZA.CRM.Summary;component/imgs/icon_done.png", UriKind.Relative));
                    break;
                case 2:
                    ImageStatus.Source = new BitmapImage(new Uri("/OBDEZA.CRM.Summary;component/imgs/icon_canceled.png", UriKind.Relative));
                    break;
                default:
                    break;
            }

            // Types outside this list keep the owner text, and they never query for attachments,
            // because that query is started only from Retrive_Callback.
            if (activityMetadata.LogicalName.ToLower() != "email" && activityMetadata.LogicalName.ToLower() != "phonecall" && activityMetadata.LogicalName.ToLower() != "letter" && activityMetadata.LogicalName.ToLower() != "fax" && activityMetadata.LogicalName.ToLower() != "appointment" && activityMetadata.IsCustomEntity != true)
            {
                return;
            }

            IOrganizationService service = SilverlightUtility.GetSoapService();

            OrganizationRequest request = new OrganizationRequest { RequestName = "Retrieve" };

            // Appointments request requiredattendees and optionalattendees, and other types
            // request to and from, matching the columns that From and To read from
            // activityParties.
            request["ColumnSet"] = new ColumnSet
            {
                Columns = activityMetadata.LogicalName.ToLower() != "appointment" ? new System.Collections.ObjectModel.ObservableCollection<string> { "to", "from" } :

                new System.Collections.ObjectModel.ObservableCollection<string> { "requiredattendees", "optionalattendees" }
            };

            if (activityMetadata.LogicalName.ToLower() == "email")
            {
                ((ColumnSet)request["ColumnSet"]).Columns.Add("cc");
            }

            request["Target"] = new EntityReference
            {
                LogicalName = activityMetadata.LogicalName,
                Id = activity.GetAttributeValue<Guid>("activityid")
            };

            // The service is passed as async state, so the callback can call EndExecute on the
            // same instance.
            service.BeginExecute(request, Retrive_Callback, service);
        }


        /// <summary>
        /// The field is set on the thread that runs the callback, but TextBlockOwner and the next
        /// request are handled through the dispatcher, because Silverlight controls may only be
        /// touched on the UI thread.
        /// </summary>
        private void Retrive_Callback(IAsyncResult result)
        {

            // Obtain the organization service reference which you passed as a parameter to the 
            // begin method
            IOrganizationService service = (IOrganizationService)result.AsyncState;
            OrganizationResponse response = service.EndExecute(result);

            activityParties = (Entity)response["Entity"];
            this.TextBlockOwner.Dispatcher.BeginInvoke(() =>
            {
                TextBlockOwner.Text = From + ", " + To;


                // Emails check activitymimeattachment records; other types check note records that
                // carry a document.
                if (activityMetadata.LogicalName.ToLower() == "email")
                {
                    EmailAttachmentRetrieveReqest();
                }
                else
                {
                    AnnotationRetrieveReqest();
                }

            });

        }

        private void LayoutRoot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a double click (ClickCount above one) opens the record's form in a new browser
            // window, and only when the host allows pop-ups.
            if (e.ClickCount > 1)
            {
                HtmlPopupWindowOptions options = new HtmlPopupWindowOptions();
                options.Location = false;
                options.Menubar = false;
                options.Toolbar = false;

                if (HtmlPage.IsPopupWindowAllowed)
                {
                    // Example: base + "/main.aspx?etn=email&pagetype=entityrecord&id=" + the
                    // activity's Guid.
                    HtmlPage.Window.Navigate(
                        new Uri(SilverlightUtility.GetServerBaseUrl() + "/main.aspx?etn=" + activityMetadata.LogicalName + "&pagetype=entityrecord&id=" + activity.GetAttributeValue<Guid>("activityid"))
                        , "_blank", "directories=no,fullscreen=no,menubar=no,resizable=yes,scrollbars=yes,status=no,titlebar=yes,toolbar=no"
                        );
                }
            }
        }

        private void AnnotationRetrieveReqest()
        {
            IOrganizationService service = SilverlightUtility.GetSoapService();

            OrganizationRequest request = new OrganizationRequest { RequestName = "RetrieveMultiple" };

            // Matches notes whose objectid is this activity and whose isdocument is true, ordered
            // by file name; only the count is used in the callback.
            var attachmentQuery = new QueryExpression
            {
                EntityName = "annotation",
                ColumnSet = new ColumnSet 
                { AllColumns = true },
                Criteria = new FilterExpression
                {
                    Conditions = new System.Collections.ObjectModel.ObservableCollection<ConditionExpression> 
                    {
                        new ConditionExpression 
                        { 
                            AttributeName = "objectid",
                                   Operator = ConditionOperator.Equal, 
                            Values = new System.Collections.ObjectModel.ObservableCollection<object> {activity.Id}

                        },
                              new ConditionExpression 
                        { 
                            AttributeName = "isdocument",
                                   Operator = ConditionOperator.Equal, 
                            Values = new System.Collections.ObjectModel.ObservableCollection<object> {true}

                        },
                             
                    } 
                },
                 Orders = new System.Collections.ObjectModel.ObservableCollection<OrderExpression> {
                 new OrderExpression(){ AttributeName="filename", OrderType=OrderType.Ascending}}

            };

            request["Query"] = attachmentQuery;

            service.BeginExecute(request, AnnotationRetrieveReqest_Callback, service);
        }

        private void EmailAttachmentRetrieveReqest()
        {
            IOrganizationService service = SilverlightUtility.GetSoapService();

            OrganizationRequest request = new OrganizationRequest { RequestName = "RetrieveMultiple" };

            var attachmentQuery = new QueryExpression
            {
                EntityName = "activitymimeattachment",
                ColumnSet = new ColumnSet 
                { AllColumns = true },
                Criteria = new FilterExpression
                {
                    Conditions = new System.Collections.ObjectModel.ObservableCollection<ConditionExpression> 
                    {
                        new ConditionExpression 
                        { 
                            AttributeName = "objectid",
                                   Operator = ConditionOperator.Equal, 
                            Values = new System.Collections.ObjectModel.ObservableCollection<object> {activity.Id}

                        }
                             
                    } 
                },
                 Orders = new System.Collections.ObjectModel.ObservableCollection<OrderExpression> {
                 new OrderExpression(){ AttributeName="filename", OrderType=OrderType.Ascending}}

            };

            request["Query"] = attachmentQuery;

            // Shares AnnotationRetrieveReqest_Callback with the note query, because both are
            // RetrieveMultiple requests whose results come back under "EntityCollection".
            service.BeginExecute(request, AnnotationRetrieveReqest_Callback, service);
        }

        private void AnnotationRetrieveReqest_Callback(IAsyncResult result)
        {
            // Obtain the organization service reference which you passed as a parameter to the 
            // begin method
            IOrganizationService service = (IOrganizationService)result.AsyncState;
            OrganizationResponse response = service.EndExecute(result);

            EntityCollection attachments = (EntityCollection)response["EntityCollection"];

            this.TextBlockOwner.Dispatcher.BeginInvoke(() =>
            {

                // The image is only ever made visible here; a row with no attachments keeps the
                // image's initial visibility.
                if (attachments.Entities.Count > 0)
                {

                    ImageAttachment.Visibility = Visibility.Visible;
                }


            });
        }

    }
}
