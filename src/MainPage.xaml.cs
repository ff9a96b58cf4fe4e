/*
 * Shows a list of the CRM activities linked to one record, plus a row of buttons that open a new
 * activity form for each allowed activity type. On load it first fetches entity metadata from the
 * organization service. Its callback builds the buttons and then starts the first activity query.
 * Account and contact records use a Rollup request, and any other record type uses a
 * RetrieveMultiple filtered on regardingobjectid. Both result callbacks add rows on the UI thread
 * and, when the server reports more records, append a shared "Load more" link that asks for the
 * next page. The page number, the metadata list and the host-supplied init parameters are shared
 * by all of these steps.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Json;
using OBDEZA.CRM.Summary.CrmSdk;
using System.Windows.Media.Imaging;
using System.ServiceModel;
using System.Xml.Linq;

namespace OBDEZA.CRM.Summary
{
    public partial class MainPage : UserControl
    {
        /// <summary>
        /// Number of records asked for per request; the server returns at most this many activities
        /// for each page.
        /// </summary>
        const int pageSize = 100;

        /// <summary>
        /// One-based page number sent in PagingInfo; the Load more link increments it and refresh
        /// sets it back to 1.
        /// </summary>
        int page = 1;

        /// <summary>
        /// Single link instance that is re-added to the end of the list whenever a result page
        /// reports MoreRecords, and removed again when clicked.
        /// </summary>
        HyperlinkButton hyperlinkLoadMore = new HyperlinkButton();
        
        public MainPage(App app, IDictionary<string, string> initParams)
        {
            InitializeComponent();
            this.initParams = initParams;

            // Routes any unhandled application exception to a message box, which also clears the
            // busy indicator.
            app.UnhandledException += new EventHandler<ApplicationUnhandledExceptionEventArgs>(app_UnhandledException);

            

            hyperlinkLoadMore.Content = "Load more...";
            hyperlinkLoadMore.Click += new RoutedEventHandler(hyperlinkLoadMore_Click);

            this.Loaded += new RoutedEventHandler(MainPage_Loaded);

        }

        /// <summary>
        /// Asks for the next page and appends its rows below the existing ones; the list is not
        /// cleared here.
        /// </summary>
        void hyperlinkLoadMore_Click(object sender, RoutedEventArgs e)
        {
            page++;
            // Takes the link out before the request so the new rows land after the previous page
            // and the link can be re-added at the very end if still needed.
            listBoxActivities.Items.Remove(hyperlinkLoadMore);

            // The same account/contact test is used in every loading path, so one record type
            // always uses the same request kind.
            if (initParams["typename"].ToLower() == "account" || initParams["typename"].ToLower() == "contact")
            {
                ActivityRollupReqest();
            }
            else
            {
                ActivityQueryRequest();
            }
            
        }

        void ReportError(Exception ex)
        {
            ReportMessage("Exception: " + SilverlightUtility.ConvertToString(ex));
        }

        /// <summary>
        /// Callers include service callbacks that run off the UI thread, so the message box and
        /// busy flag are marshalled through the Dispatcher.
        /// </summary>
        void ReportMessage(string message)
        {
            this.Dispatcher.BeginInvoke(delegate()
            {
                MessageBox.Show(message);
                BusyIndicator.IsBusy = false;
            });
        }

        void app_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            ReportError(e.ExceptionObject);
        }

        /// <summary>
        /// Picks the date used to sort rows: actualend if the attribute is present, else
        /// scheduledend, else createdon. For example, a task with only scheduledend and createdon
        /// sorts by scheduledend.
        /// </summary>
        public static DateTime BestDate(Entity activity)
        {
            if (activity.Attributes.ContainsKey("actualend"))
                return activity.GetAttributeValue<DateTime>("actualend");

            if (activity.Attributes.ContainsKey("scheduledend"))
                return activity.GetAttributeValue<DateTime>("scheduledend");

            return activity.GetAttributeValue<DateTime>("createdon");
        }

        /// <summary>
        /// Filled once by the metadata callback; both activity callbacks look up each row's
        /// metadata here, so activity loading must only start after it is set.
        /// </summary>
        ObservableCollection<EntityMetadata> entitiesMetadata;

        /// <summary>
        /// Host parameters read by key throughout: "id" (record GUID), "typename" (entity logical
        /// name) and "type" (used in the new-activity URL).
        /// </summary>
        IDictionary<string, string> initParams;

        /// <summary>
        /// Without a record id there is nothing to query, so refresh is disabled, the busy
        /// indicator is cleared and metadata is never requested.
        /// </summary>
        void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (!initParams.ContainsKey("id") || string.IsNullOrEmpty(initParams["id"]))
            {
                HyperlinkButtonRefresh.IsEnabled = false;
                BusyIndicator.IsBusy = false;
                return;
            }

            RetrieveAllEntitiesReqest();
            
        }

        /// <summary>
        /// Builds a Rollup request over activitypointer for the record in initParams, ordered by
        /// modifiedon descending and paged by page and pageSize.
        /// </summary>
        void ActivityRollupReqest()
        {
            BusyIndicator.IsBusy = true;

            IOrganizationService service = SilverlightUtility.GetSoapService();
            Guid regarding = new Guid(initParams["id"]);

            string entityName = initParams["typename"];

            OrganizationRequest request = new OrganizationRequest()
            {
                RequestName = "Rollup"
            };

            // All callers invoke this only for account or contact, so in practice the Related
            // rollup type is used.
            request["RollupType"] = entityName.ToLower() == "account" || entityName.ToLower() == "contact" ? RollupType.Related : RollupType.None;
            request["Target"] = new EntityReference()
            {
                Id = regarding,
                LogicalName = entityName

            };
            // With page = 3 and pageSize = 100 this asks for records 201–300 in modifiedon order;
            // the callback then re-sorts only within that page.
            request["Query"] = new QueryExpression()
            {
                ColumnSet = new ColumnSet() { AllColumns = true },
                EntityName = "activitypointer",
                Orders = new ObservableCollection<OrderExpression>
                {
                    new OrderExpression
                    {
                        AttributeName = "modifiedon",
                        OrderType = OrderType.Descending

                    }
                },
                PageInfo = new PagingInfo()
                {
                    PageNumber = page,
                    Count = pageSize
                }
            };


            service.BeginExecute(request, ActivityRollup_Callback, service);
        }

        /// <summary>
        /// Requests entity-level metadata for all entities, without unpublished changes; nothing
        /// else loads until its callback runs.
        /// </summary>
        void RetrieveAllEntitiesReqest()
        {
            IOrganizationService service = SilverlightUtility.GetSoapService();

            OrganizationRequest request = new OrganizationRequest()
            {
                RequestName = "RetrieveAllEntities"
            };

            request["EntityFilters"] = EntityFilters.Entity;
            request["RetrieveAsIfPublished"] = false;



            service.BeginExecute(request, RetriveAllEntities_Callback, service);
        }

        /// <summary>
        /// Runs off the UI thread: it ends the async call there, then does all UI work inside a
        /// Dispatcher invoke.
        /// </summary>
        void ActivityRollup_Callback(IAsyncResult result)
        {
            OrganizationResponse response;
            
            response = ((IOrganizationService)result.AsyncState).EndExecute(result);

            EntityCollection results = (EntityCollection)response["EntityCollection"];

            listBoxActivities.Dispatcher.BeginInvoke(delegate()
            {
                BusyIndicator.IsBusy = false;

                // Rows within the page are ordered by BestDate, newest first, while the page
                // itself was chosen by modifiedon.
                foreach (Entity entity in results.Entities.OrderByDescending(el => MainPage.BestDate(el)))
                {
                    ActivityRow row = new ActivityRow();
                    listBoxActivities.Items.Add(row);
                    // First requires a metadata entry whose logical name equals the activity's
                    // activitytypecode; it throws if there is none.
                    row.Init(entity, entitiesMetadata.Where(el => el.LogicalName == entity.GetAttributeValue<string>("activitytypecode")).First());

                }

                // The link is added after all rows so it stays last in the list.
                if (results.MoreRecords)
                {
                    listBoxActivities.Items.Add(hyperlinkLoadMore);
                }
            });
        }

        /// <summary>
        /// On success it stores the metadata and then builds the new-activity buttons and starts
        /// the first activity load on the UI thread.
        /// </summary>
        void RetriveAllEntities_Callback(IAsyncResult result)
        {
            try
            {
                OrganizationResponse response = ((IOrganizationService)result.AsyncState).EndExecute(result);

                entitiesMetadata = (ObservableCollection<EntityMetadata>)response["EntityMetadata"];
            }
            catch
            {
                // Any failure ending the call shows the server base URL the control expects and
                // returns, so no buttons are built and no activities are loaded.
                listBoxActivities.Dispatcher.BeginInvoke(delegate()
                {
                    MessageBox.Show("Activity Summary extension cannot connect to crm server. Make sure you connect to CRM with following url: " + SilverlightUtility.GetServerBaseUrl());
                });
                return;
            }

            this.Dispatcher.BeginInvoke(delegate()
            {
                // Keeps activity entities that are either custom or have one of the listed type
                // codes, ordered by type code so the buttons appear in a fixed order.
                foreach (EntityMetadata metaEntity in from el in entitiesMetadata
                                                      where el.IsActivity == true &&
                                                          (el.IsCustomEntity == true ||
                                                          el.ObjectTypeCode == 4212 ||
                                                          el.ObjectTypeCode == 4202 ||
                                                          el.ObjectTypeCode == 4210 ||
                                                          el.ObjectTypeCode == 4204 ||
                                                          el.ObjectTypeCode == 4207 ||
                                                          el.ObjectTypeCode == 4201 ||
                                                          el.ObjectTypeCode == 4214)
                                                      orderby el.ObjectTypeCode
                                                      select el)
                {

                    // The metadata is kept in Tag on both the image and the button; the click
                    // handler reads it back from the button.
                    Image imageButtonImage = new Image() { Tag = metaEntity, Stretch = Stretch.None };

                    // Built-in types use an embedded icon named after the type code. Custom types
                    // use their IconSmallName web resource from the server, or a generic embedded
                    // icon when none is set.
                    if (metaEntity.IsCustomEntity == false)
                        imageButtonImage.Source = new BitmapImage(new Uri("/OBDEZA.CRM.Summary;component/imgs/ico_16_" + metaEntity.ObjectTypeCode + ".png", UriKind.Relative));
                    else if (metaEntity.IconSmallName == null)
                        imageButtonImage.Source = new BitmapImage(new Uri("/OBDEZA.CRM.Summary;component/imgs/ico_16_CustomActivity.png", UriKind.Relative));
                    else
                        imageButtonImage.Source = new BitmapImage(new Uri(SilverlightUtility.GetServerBaseUrl() + "/WebResources/" + metaEntity.IconSmallName, UriKind.Absolute));

                    imageButtonImage.Margin = new Thickness(2);

                    HyperlinkButton imageButton = new HyperlinkButton() { Tag = metaEntity, Content = imageButtonImage, Margin = new Thickness(10, 2, 2, 2), Width = 20 };


                    imageButton.Click += new RoutedEventHandler(buttonNewActivity_Click);

                    // The style is looked up by key in application resources; if it is missing,
                    // the cast yields null.
                    imageButton.Style = Application.Current.Resources["ImageButton"] as Style;

                    PanelButtons.Children.Add(imageButton);


                }

                // Starting the activity load here guarantees entitiesMetadata is already set when
                // the result callbacks use it.
                if (initParams["typename"].ToLower() == "account" || initParams["typename"].ToLower() == "contact")
                {
                    ActivityRollupReqest();
                }
                else
                {
                    ActivityQueryRequest();
                }
                



            });
        }


        /// <summary>
        /// Builds a RetrieveMultiple over activitypointer for activities whose regardingobjectid
        /// equals the record id, with the same ordering and paging as the rollup request.
        /// </summary>
        void ActivityQueryRequest()
        {
            BusyIndicator.IsBusy = true;

            IOrganizationService service = SilverlightUtility.GetSoapService();

            Guid regarding = new Guid(initParams["id"]);

            string entityName = initParams["typename"];

            OrganizationRequest request = new OrganizationRequest()
            {
                RequestName = "RetrieveMultiple"
            };

            request["Query"] = new QueryExpression()
            {
                EntityName = "activitypointer",
                ColumnSet = new ColumnSet(){ AllColumns = true},
                Criteria = new FilterExpression()
                {
                    Conditions = new ObservableCollection<ConditionExpression>
                    {
                        new ConditionExpression
                        { 
                            AttributeName = "regardingobjectid",
                            Operator = ConditionOperator.Equal,
                            Values = new ObservableCollection<object>
                            {
                                regarding
                            }
                        }
                    }

                },
                Orders = new ObservableCollection<OrderExpression>
                {
                    new OrderExpression
                    {
                        AttributeName = "modifiedon",
                        OrderType = OrderType.Descending

                    }
                },
                PageInfo = new PagingInfo()
                {
                    PageNumber = page,
                    Count = pageSize
                }
            };


            service.BeginExecute(request, RetrieveActivities_Callback, service);
        }

        /// <summary>
        /// Same UI handling as the rollup callback: rows sorted by BestDate within the page, and
        /// the Load more link appended when MoreRecords is true.
        /// </summary>
        void RetrieveActivities_Callback(IAsyncResult result)
        {
            OrganizationResponse response = ((IOrganizationService)result.AsyncState).EndExecute(result);

            EntityCollection results = (EntityCollection)response["EntityCollection"];


            listBoxActivities.Dispatcher.BeginInvoke(delegate()
            {
                BusyIndicator.IsBusy = false;

                foreach (Entity entity in results.Entities.OrderByDescending(el => MainPage.BestDate(el)))
                {


                    ActivityRow row = new ActivityRow();
                    row.Init(entity, entitiesMetadata.Where(el => el.LogicalName == entity.GetAttributeValue<string>("activitytypecode")).First());
                    listBoxActivities.Items.Add(row);

                }



                if (results.MoreRecords)
                {
                    listBoxActivities.Items.Add(hyperlinkLoadMore);
                }
            });
        }

        /// <summary>
        /// Opens a new-activity form for the clicked type in a separate browser window, pre-linked
        /// to the current record.
        /// </summary>
        void buttonNewActivity_Click(object sender, RoutedEventArgs e)
        {
            EntityMetadata selectedEntity = (sender as HyperlinkButton).Tag as EntityMetadata;

            // TrimEnd with an empty array removes trailing whitespace; the second TrimEnd drops a
            // trailing slash so "/main.aspx" is not doubled.
            string url = SilverlightUtility.GetServerBaseUrl().TrimEnd(new char[] { }).TrimEnd(new char[] { '/' });

            // Account and contact forms also get partyid and partytype, in addition to the pId and
            // pType parameters both branches pass.
            if (initParams["typename"].ToLower() == "account" || initParams["typename"].ToLower() == "contact")
            {
                // The id sits inside the already percent-encoded extraqs value, so braces are
                // double-encoded: "{ABC}" becomes "%257bABC%257d", which turns into "%7bABC%7d"
                // once extraqs is decoded.
                url = url + string.Format("/main.aspx?etc={0}&extraqs=%3fcontactInfo%3d%26etc%3d{0}%26pId%3d{1}%26pType%3d{2}%26pagemode%3diframe%26partyid%3d{1}%26partytype%3d{2}&pagetype=entityrecord",
                    selectedEntity.ObjectTypeCode,
                    initParams["id"].Replace("{", "%257b").Replace("}", "%257d"),
                    initParams["type"]);
            }
            else
            {
                url = url + string.Format("/main.aspx?etc={0}&extraqs=%3fcontactInfo%3d%26etc%3d{0}%26pId%3d{1}%26pType%3d{2}%26pagemode%3diframe&pagetype=entityrecord",
                    selectedEntity.ObjectTypeCode,
                    initParams["id"].Replace("{", "%257b").Replace("}", "%257d"),
                    initParams["type"]);
            }


            // The feature string opens a resizable, scrollable window without menu bar, toolbar or
            // status bar.
            HtmlPage.Window.Navigate(new Uri(url), "_blank", "directories=no,fullscreen=no,menubar=no,resizable=yes,scrollbars=yes,status=no,titlebar=yes,toolbar=no");

        }

        /// <summary>
        /// Copies the selected row's fields into the detail pane; selecting the Load more link,
        /// which is not an ActivityRow, leaves the pane unchanged.
        /// </summary>
        void listBoxActivities_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listBoxActivities.SelectedItem is ActivityRow)
            {
                ActivityRow activity = listBoxActivities.SelectedItem as ActivityRow;

                TextBlockSubject.Text = activity.Subject;
                TextBlockDate.Text = activity.Date;
                TextBlockDescription.Text = activity.Description;
                TextBlockFrom.Text = activity.From;
                TextBlockTo.Text = activity.To;

                // Scrolls back to the top so a long description from the previous selection does
                // not leave the new one scrolled down.
                ScrollViewerDescription.ScrollToVerticalOffset(0);


            }
        }

        /// <summary>
        /// Reloads from the first page: it empties the list, including any Load more link, and
        /// blanks the detail pane before issuing the request.
        /// </summary>
        void HyperlinkButtonRefresh_Click(object sender, RoutedEventArgs e)
        {
            page = 1;
            listBoxActivities.Items.Clear();

            TextBlockDate.Text = "";
            TextBlockDescription.Text = "";
            TextBlockFrom.Text = "";
            TextBlockSubject.Text = "";
            TextBlockTo.Text = "";

            string entityName = initParams["typename"];

            if (entityName.ToLower() == "account" || entityName.ToLower() == "contact")
            {
                ActivityRollupReqest();
            }
            else
            {
                ActivityQueryRequest();
            }

        }




    }
}
