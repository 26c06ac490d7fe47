/*
 * Persists one workflow task in a Realm database and keeps it in step with the DocuWare Platform
 * server. Init copies a platform task of one of four shapes into this object and one child
 * wrapper: a ServerClient WorkflowTask or a Bpw Task becomes WorkflowTask with its column values,
 * and a ServerClient RequestTask or a Bpw SimpleTaskListItem becomes RequestTask.
 * UpdatePlatformPropertiesAsync drops the stored decisions and stamp settings and looks up the
 * matching platform object in the Connector cache. On a miss it calls RestorePlatformObjectsAsync
 * to refetch it, then loads the full task and writes fresh decision and stamp wrappers. A
 * Connector.DocuWareVersion of 700 or above selects the ServerClient path, and lower values select
 * the Bpw path. Remove deletes the child objects before the task itself.
 */
using System;
using Realms;

using Mobile4.Connect;
using DocuWare.Platform.ServerClient;
using System.Linq;
using System.Threading.Tasks;
using DocuWare.Services.Http;
using DocuWare.Platform.Bpw.Schemas;
using System.Collections.Generic;
using Mobile4.ErrorHandling;
using System.Threading;
namespace Mobile4.PlatformWrappers
{
	/// <summary>
	/// Realm-stored task. Preserve(AllMembers = true) keeps every member from being stripped by the
	/// linker. After Init, one of WorkflowTask and RequestTask is set and the other is null.
	/// </summary>
	[Preserve(AllMembers = true)]
	public class WorkflowTaskWrapper : RealmObject, Wrappable
	{
		#region Wrappable
		
		/// <summary>
		/// The branch is chosen by the runtime type of platformObj. Each branch copies Id, IsRead
		/// and InstanceId, builds one child wrapper, adds it to this object's realm and nulls the
		/// other child link. Realm.Add needs this wrapper to be managed already and a write
		/// transaction to be open, so Init must be called under those conditions. Any other type
		/// throws ArgumentException.
		/// </summary>
		void Wrappable.Init(dynamic platformObj)
		{

			//Set the property values
			if (platformObj is DocuWare.Platform.ServerClient.WorkflowTask)
			{
				DocuWare.Platform.ServerClient.WorkflowTask platformBaseTask = platformObj as DocuWare.Platform.ServerClient.WorkflowTask;

				Id = platformBaseTask.Id;
				IsRead = platformBaseTask.IsRead;
				InstanceId = platformBaseTask.InstanceId;

				WorkflowWorkflowTaskWrapper workflowTaskWrapper = new WorkflowWorkflowTaskWrapper();
				// The activity type is stored as an int. Only this ServerClient branch sets it;
				// the Bpw Task branch leaves it at its default.
				workflowTaskWrapper.ActivityType = (int)platformBaseTask.ActivityType;



				// A null ColumnValues list yields a task wrapper with an empty column list.
				if (platformBaseTask.ColumnValues != null)
				{
					foreach (var column in platformBaseTask.ColumnValues)
					{

						// Every slot starts as null, so at most the one slot that matches the
						// column's type gets filled below.
						WorkflowColumnValueWrapper columnWrapper = new WorkflowColumnValueWrapper()
						{
							Id = column.Id,
							String = null,
							Numeric = null,
							DateTime = null
						};

						// The first switch records the type code. ItemChoiceType1 values are
						// translated to ServerClient.ItemChoiceType codes, so both API paths store
						// the same numbers. A null Value, or any other element name, leaves Type
						// at its default.
						switch (column.Value?.ItemElementName)
						{
							case ItemChoiceType1.String:
								columnWrapper.Type = (short)DocuWare.Platform.ServerClient.ItemChoiceType.String;
								break;
							case ItemChoiceType1.Int:
								columnWrapper.Type = (short)DocuWare.Platform.ServerClient.ItemChoiceType.Int;
								break;
							case ItemChoiceType1.Decimal:
								columnWrapper.Type = (short)DocuWare.Platform.ServerClient.ItemChoiceType.Decimal;
								break;
							case ItemChoiceType1.Date:
								columnWrapper.Type = (short)DocuWare.Platform.ServerClient.ItemChoiceType.Date;
								break;
							case ItemChoiceType1.DateTime:
								columnWrapper.Type = (short)DocuWare.Platform.ServerClient.ItemChoiceType.DateTime;
								break;
						}

						if (column.Value != null)
						{
							// The second switch fills the one slot that matches the type. For
							// example, an Int column whose Item is 42 ends with the Int code in
							// Type, Numeric 42.0, and String and DateTime null. Int and Decimal
							// both land in Numeric as a double.
							switch (column.Value.ItemElementName)
							{
								case ItemChoiceType1.String:
									if (column.Value.Item != null)
									{
										columnWrapper.String = (string)column.Value.Item;
									}
									break;
								case ItemChoiceType1.Decimal:
								case ItemChoiceType1.Int:
									if (column.Value.Item != null)
									{
										columnWrapper.Numeric = Convert.ToDouble(column.Value.Item);
									}
									break;
								case ItemChoiceType1.Date:
								case ItemChoiceType1.DateTime:
									if (column.Value.Item != null)
									{
										// Item must be a boxed DateTime here; the cast throws
										// InvalidCastException for anything else.
										columnWrapper.DateTime = (DateTime)column.Value.Item;
									}
									break;
							}
						}
						// Each column is stored as its own object and then linked into
						// ColumnValues. Remove later walks that list to delete the columns.
						Realm.Add(columnWrapper);
						workflowTaskWrapper.ColumnValues.Add(columnWrapper);
					}
				}
				// The task wrapper is added and linked only after all of its columns are attached.
				Realm.Add(workflowTaskWrapper);
				WorkflowTask = (workflowTaskWrapper);
				RequestTask = null;

			}
			else if (platformObj is DocuWare.Platform.Bpw.Schemas.Task)
			{
				DocuWare.Platform.Bpw.Schemas.Task platformBaseTask = platformObj as DocuWare.Platform.Bpw.Schemas.Task;

				// Same mapping as the ServerClient branch, with two differences: columns are keyed
				// by PropertyName, and no ActivityType is copied.
				Id = platformBaseTask.Id;
				IsRead = platformBaseTask.IsRead;
				InstanceId = platformBaseTask.InstanceId;

				WorkflowWorkflowTaskWrapper workflowTaskWrapper = new WorkflowWorkflowTaskWrapper();



				if (platformBaseTask.ColumnsValue != null)
				{
					foreach (var column in platformBaseTask.ColumnsValue)
					{

						WorkflowColumnValueWrapper columnWrapper = new WorkflowColumnValueWrapper()
						{
							Id = column.PropertyName,
							String = null,
							Numeric = null,
							DateTime = null
						};

						// Bpw column values already use ServerClient.ItemChoiceType, so the stored
						// codes match the other branch without any translation.
						DocuWare.Platform.ServerClient.ItemChoiceType? itemType = column.Value?.ItemElementName;
						switch (itemType)
						{
							case DocuWare.Platform.ServerClient.ItemChoiceType.String:
								columnWrapper.Type = (short)DocuWare.Platform.ServerClient.ItemChoiceType.String;
								break;
							case DocuWare.Platform.ServerClient.ItemChoiceType.Int:
								columnWrapper.Type = (short)DocuWare.Platform.ServerClient.ItemChoiceType.Int;
								break;
							case DocuWare.Platform.ServerClient.ItemChoiceType.Decimal:
								columnWrapper.Type = (short)DocuWare.Platform.ServerClient.ItemChoiceType.Decimal;
								break;
							case DocuWare.Platform.ServerClient.ItemChoiceType.Date:
								columnWrapper.Type = (short)DocuWare.Platform.ServerClient.ItemChoiceType.Date;
								break;
							case DocuWare.Platform.ServerClient.ItemChoiceType.DateTime:
								columnWrapper.Type = (short)DocuWare.Platform.ServerClient.ItemChoiceType.DateTime;
								break;
						}

						if (column.Value != null)
						{
							switch (column.Value.ItemElementName)
							{
								case DocuWare.Platform.ServerClient.ItemChoiceType.String:
									if (column.Value.Item != null)
									{
										columnWrapper.String = (string)column.Value.Item;
									}
									break;
								case DocuWare.Platform.ServerClient.ItemChoiceType.Decimal:
								case DocuWare.Platform.ServerClient.ItemChoiceType.Int:
									if (column.Value.Item != null)
									{
										columnWrapper.Numeric = Convert.ToDouble(column.Value.Item);
									}
									break;
								case DocuWare.Platform.ServerClient.ItemChoiceType.Date:
								case DocuWare.Platform.ServerClient.ItemChoiceType.DateTime:
									if (column.Value.Item != null)
									{
										columnWrapper.DateTime = (DateTime)column.Value.Item;
									}
									break;
							}
						}
						Realm.Add(columnWrapper);
						workflowTaskWrapper.ColumnValues.Add(columnWrapper);
					}
				}
				Realm.Add(workflowTaskWrapper);
				WorkflowTask = workflowTaskWrapper;
				RequestTask = null;

			}
			else if (platformObj is DocuWare.Platform.ServerClient.RequestTask)
			{
				DocuWare.Platform.ServerClient.RequestTask platformRequestTask = platformObj as DocuWare.Platform.ServerClient.RequestTask;

				Id = platformRequestTask.Id;
				IsRead = platformRequestTask.IsRead;
				// For request tasks the instance id comes from WorkflowId.
				InstanceId = platformRequestTask.WorkflowId;


				// The DateTimeOffset(DateTime) constructor takes its offset from DateTime.Kind. A
				// Utc value gets offset zero; a Local or Unspecified value gets the local time
				// zone's offset.
				WorkflowRequestTaskWrapper workflowTaskWrapper = new WorkflowRequestTaskWrapper()
				{
					Started = new DateTimeOffset(platformRequestTask.CreateDate),
					AssignedBy = platformRequestTask.Owner,
					Subject = platformRequestTask.WorkflowName,
					DocumentName = platformRequestTask.DocumentName,
					Description = platformRequestTask.Description
				};

				Realm.Add(workflowTaskWrapper);
				RequestTask = (workflowTaskWrapper);
				WorkflowTask = null;

			}
			else if (platformObj is DocuWare.Platform.Bpw.Schemas.SimpleTaskListItem)
			{
				DocuWare.Platform.Bpw.Schemas.SimpleTaskListItem platformSimpleTask = platformObj as DocuWare.Platform.Bpw.Schemas.SimpleTaskListItem;

				Id = platformSimpleTask.Id;
				IsRead = platformSimpleTask.IsRead;
				// For simple tasks the instance id comes from InstanceGuid.
				InstanceId = platformSimpleTask.InstanceGuid;


				WorkflowRequestTaskWrapper workflowTaskWrapper = new WorkflowRequestTaskWrapper()
				{
					Started = new DateTimeOffset(platformSimpleTask.CreateDate),
					AssignedBy = platformSimpleTask.Owner,
					Subject = platformSimpleTask.WorkflowName,
					DocumentName = platformSimpleTask.DocumentName,
					Description = platformSimpleTask.Description
				};

				Realm.Add(workflowTaskWrapper);
				RequestTask = (workflowTaskWrapper);
				WorkflowTask = null;

			}
			else
			{
				throw new ArgumentException("Called WrappableFactory.Create<WorkflowTaskWrapper> with an argument that is neither WorkflowTask, Task, RequestTask nor SimpleTaskListItem.");
			}
		}

		void Wrappable.Update(dynamic platformObj)
		{
			// Update always throws, so a changed task has to be replaced with Remove followed by a
			// fresh Init.
			throw new NotImplementedException("Called WorkflowTaskWrapper.Update - Workflow tasks are not updated but deleted and re-created instead.");
		}

		/// <summary>
		/// Requires a logged-in Connector and throws DisconnectedException otherwise. It runs in
		/// three phases: delete any stored decisions and stamp settings, fetch the task's decisions
		/// from the server, then write new wrappers in one transaction. Only Decisions and
		/// DecisionStampSettings change; the fields set by Init stay as they are.
		/// </summary>
		public async System.Threading.Tasks.Task UpdatePlatformPropertiesAsync(System.Threading.CancellationToken token)
		{
			Connector conn = Connector.Instance;

			if (!conn.IsLoggedIn)
			{
				throw new DisconnectedException("Called WorkflowTaskWrapper.UpdatePlatformPropertiesAsync while not logged in.");
			}

			//Workflow tasks should only have their decisions updated!

			if (Decisions.Count > 0 || DecisionStampSettings != null)
			{
				// The ThreadSafeReference lets the callback run by DB.Instance.PerformAsync
				// resolve this same stored task in the realm it is handed, instead of using this
				// instance directly.
				ThreadSafeReference.Object<WorkflowTaskWrapper> taskReference = ThreadSafeReference.Create<WorkflowTaskWrapper>(this);
				await DB.Instance.PerformAsync((realm) =>
				{
					WorkflowTaskWrapper taskWrapper = realm.ResolveReference<WorkflowTaskWrapper>(taskReference);
					using (Transaction t = realm.BeginWrite())
					{
						if (taskWrapper.DecisionStampSettings != null)
						{
							// Deleting the settings object also clears the task's link to it.
							realm.Remove(taskWrapper.DecisionStampSettings);
						}
						if (taskWrapper.Decisions.Count > 0)
						{
							//have to cache this in a list - removing from a ThreadSafeList that we are enumerating messes up the enumeration (index out of bounds exceptions etc)
							List<DecisionWrapper> decList = new List<DecisionWrapper>(taskWrapper.Decisions);

							// The list is emptied before each decision deletes itself, so the task
							// keeps no links to removed objects.
							taskWrapper.Decisions.Clear();

							foreach (DecisionWrapper dec in decList)
							{
								((Wrappable)dec).Remove();
							}
						}
						t.Commit();
					}
				});
				// Cancellation is checked only after the commit, so a cancelled call has still
				// deleted the old decisions.
				token.ThrowIfCancellationRequested();
			}

			if (conn.DocuWareVersion >= 700)
			{
				if (WorkflowTask != null)
				{
					// The cache is keyed by task Id plus a class name. On a miss the task list is
					// restored and the cache is checked again. A second miss throws
					// ObjectGoneException with Missing_Decision.
					DocuWare.Platform.ServerClient.WorkflowTask platformTask = conn.GetCachedObject(Id, Platform_ClassName_WorkflowTask) as DocuWare.Platform.ServerClient.WorkflowTask;

					if (platformTask == null)
					{
						//not in cache - restore dataset
						await RestorePlatformObjectsAsync(token);
						platformTask = conn.GetCachedObject(Id, Platform_ClassName_WorkflowTask) as DocuWare.Platform.ServerClient.WorkflowTask;
						if (platformTask == null)
						{
							//has to be physically in cache now...
							throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Decision, "Called WorkflowTaskWRapper.UpdatePlatformPropertiesAsync for a task that does not exist on the server (has been already confirmed by another user).");
						}
					}


					DecisionsStampSettings decisionStamps = null;
					// Stamp settings are fetched only when the server supplies the relation link.
					// Without it decisionStamps stays null and no settings wrapper is written.
					if (platformTask.TaskOperations.BaseTaskOperations.StampSettingsRelationLink != null)
					{
						DeserializedHttpResponse<DecisionsStampSettings> ds = await PlatformTaskQueue.Instance.QueueTaskAsync(async t => await platformTask.TaskOperations.BaseTaskOperations.GetDecisionsStampSettingsFromStampSettingsRelationAsync(t), token, true);
						decisionStamps = ds.Content;
					}

					// Fetches the complete task through its self relation; the cached object may
					// not carry the decisions.
					DeserializedHttpResponse<DocuWare.Platform.ServerClient.WorkflowTask> temp = await PlatformTaskQueue.Instance.QueueTaskAsync(async t => await platformTask.TaskOperations.BaseTaskOperations.GetWorkflowTaskFromSelfRelationAsync(t), token, true);
					DocuWare.Platform.ServerClient.WorkflowTask platformTaskComplete = temp.Content;

					if (platformTaskComplete != null && platformTaskComplete.Decisions != null)
					{
						// Each decision is refetched in turn through its own self relation. For
						// example, with a stamp link and three decisions the method sends 1 + 1 +
						// 3 = 5 requests.
						List<DocuWare.Platform.ServerClient.Decision> completeDecisions = new List<DocuWare.Platform.ServerClient.Decision>(platformTaskComplete.Decisions.Count);
						foreach (DocuWare.Platform.ServerClient.Decision decision in platformTaskComplete.Decisions)
						{
							DeserializedHttpResponse<DocuWare.Platform.ServerClient.Decision> dec = await PlatformTaskQueue.Instance.QueueTaskAsync(async t => await decision.DecisionOperations.BaseDecisionOperations.GetDecisionFromSelfRelationAsync(t), token, true);
							DocuWare.Platform.ServerClient.Decision completeDecision = dec.Content;
							completeDecisions.Add(completeDecision);
						}
						// All network requests finish before the write opens, so the transaction
						// contains only local writes. If the complete task or its Decisions is
						// null, nothing is written and the task keeps the empty decision list from
						// the first phase.
						ThreadSafeReference.Object<WorkflowTaskWrapper> taskReference = ThreadSafeReference.Create<WorkflowTaskWrapper>(this);
						await DB.Instance.PerformAsync((realm) =>
						{
							WorkflowTaskWrapper taskWrapper = realm.ResolveReference<WorkflowTaskWrapper>(taskReference);
							using (Transaction t = realm.BeginWrite())
							{
								foreach (DocuWare.Platform.ServerClient.Decision decision in completeDecisions)
								{
									DecisionWrapper w = WrappableFactory.Create<DecisionWrapper>(realm, decision);
									// AllowDecisionStamp applies to the whole task, so it marks
									// every decision TakenByStamp.
									if (platformTaskComplete.AllowDecisionStamp)
									{
										w.TakenByStamp = true;
									}
									taskWrapper.Decisions.Add(w);
									// Decisions are cached under taskId_decisionId and form fields
									// under taskId_decisionId_fieldId. For example, task T1,
									// decision D2 and field F3 give T1_D2_F3.
									conn.CacheObject(decision, taskWrapper.Id + "_" + decision.Id, null);
									if (decision.TaskFormField != null && decision.TaskFormField.Count > 0)
									{
										decision.TaskFormField.ForEach((field) => Connector.Instance.CacheObject(field, taskWrapper.Id + "_" + decision.Id + "_" + field.Item.Id, null));
									}
								}
								if (decisionStamps != null && decisionStamps.StampsSettings != null)
								{
									// The ServerClient settings are copied almost one to one.
									// ActivityName is kept only when UseActivityName is true and
									// is null otherwise.
									DecisionStampSettingsWrapper stampSettingsWrapper = new DecisionStampSettingsWrapper()
									{

										UseUserName = decisionStamps.StampsSettings.UseUserName,
										UseStampDate = decisionStamps.StampsSettings.UseDate,
										UseStampTime = decisionStamps.StampsSettings.UseTime,
										ActivityName = decisionStamps.StampsSettings.UseActivityName ? decisionStamps.ActivityName : null,
										UseDecisionName = decisionStamps.StampsSettings.UseDecisionName,
										UseFrame = decisionStamps.StampsSettings.UseFrame,
										IsSignature = decisionStamps.StampsSettings.IsSignature
									};
									if (decisionStamps.StampsSettings.InfoFontFamily != null)
									{
										stampSettingsWrapper.InfoFontFamilyFontName = decisionStamps.StampsSettings.InfoFontFamily.FontName;
										stampSettingsWrapper.InfoFontFamilyFontSize = decisionStamps.StampsSettings.InfoFontFamily.FontSize;
										stampSettingsWrapper.InfoFontFamilySpacing = decisionStamps.StampsSettings.InfoFontFamily.Spacing;
										stampSettingsWrapper.InfoFontFamilyBold = decisionStamps.StampsSettings.InfoFontFamily.Bold;
										stampSettingsWrapper.InfoFontFamilyItalic = decisionStamps.StampsSettings.InfoFontFamily.Italic;
										stampSettingsWrapper.InfoFontFamilyStrikeThrough = decisionStamps.StampsSettings.InfoFontFamily.StrikeThrough;
										stampSettingsWrapper.InfoFontFamilyUnderlined = decisionStamps.StampsSettings.InfoFontFamily.Underlined;
									}
									if (decisionStamps.StampsSettings.StampFont != null)
									{
										stampSettingsWrapper.StampFontFontName = decisionStamps.StampsSettings.StampFont.FontName;
										stampSettingsWrapper.StampFontFontSize = decisionStamps.StampsSettings.StampFont.FontSize;
										stampSettingsWrapper.StampFontSpacing = decisionStamps.StampsSettings.StampFont.Spacing;
										stampSettingsWrapper.StampFontBold = decisionStamps.StampsSettings.StampFont.Bold;
										stampSettingsWrapper.StampFontItalic = decisionStamps.StampsSettings.StampFont.Italic;
										stampSettingsWrapper.StampFontStrikeThrough = decisionStamps.StampsSettings.StampFont.StrikeThrough;
										stampSettingsWrapper.StampFontUnderlined = decisionStamps.StampsSettings.StampFont.Underlined;
									}
									// update: false adds the settings as a new object rather than
									// merging them into an existing one.
									realm.Add(stampSettingsWrapper, update: false);
									taskWrapper.DecisionStampSettings = stampSettingsWrapper;
								}
								t.Commit();
							}
						});
						token.ThrowIfCancellationRequested();
					}
				}
				else
				{
					// Request-task branch of the newer API. It uses the same cache lookup, restore
					// and ObjectGoneException pattern, keyed with the RequestTask class name.
					DocuWare.Platform.ServerClient.RequestTask platformTask = conn.GetCachedObject(Id, Platform_ClassName_RequestTask) as DocuWare.Platform.ServerClient.RequestTask;

					if (platformTask == null)
					{
						//not in cache - restore dataset
						await RestorePlatformObjectsAsync(token);
						platformTask = conn.GetCachedObject(Id, Platform_ClassName_RequestTask) as DocuWare.Platform.ServerClient.RequestTask;
						if (platformTask == null)
						{
							//has to be physically in cache now...
							throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Decision, "Called WorkflowTaskWRapper.UpdatePlatformPropertiesAsync for a task that does not exist on the server (has been already confirmed by another user).");
						}
					}

					DeserializedHttpResponse<DocuWare.Platform.ServerClient.RequestTask> temp = await PlatformTaskQueue.Instance.QueueTaskAsync(async t => await platformTask.GetRequestTaskFromSelfRelationAsync(t), token, true);
					DocuWare.Platform.ServerClient.RequestTask platformTaskComplete = temp.Content;

					ThreadSafeReference.Object<WorkflowTaskWrapper> taskReference = ThreadSafeReference.Create<WorkflowTaskWrapper>(this);
					await DB.Instance.PerformAsync((realm) =>
					{
						WorkflowTaskWrapper taskWrapper = realm.ResolveReference<WorkflowTaskWrapper>(taskReference);
						using (Transaction t = realm.BeginWrite())
						{
							// RequestTask is set whenever WorkflowTask is null after Init, so it
							// is used here without a null check. Request decisions get no stamp
							// flags.
							taskWrapper.RequestTask.Description = platformTaskComplete.Description;
							if (platformTaskComplete.Decisions != null && platformTaskComplete.Decisions.Count > 0)
							{
								foreach (RequestDecision decision in platformTaskComplete.Decisions)
								{
									DecisionWrapper w = WrappableFactory.Create<DecisionWrapper>(realm, decision);
									taskWrapper.Decisions.Add(w);
									conn.CacheObject(decision, taskWrapper.Id + "_" + decision.Id, null);
								}
							}
							t.Commit();
						}
					});
					token.ThrowIfCancellationRequested();
				}
			}
			else
			{
				if (WorkflowTask != null)
				{
					// Older API branch for workflow tasks. Decisions come from the task's
					// composite data rather than from one request per decision.
					DocuWare.Platform.Bpw.Schemas.Task platformTask = conn.GetCachedObject(Id, Platform_ClassName_Task) as DocuWare.Platform.Bpw.Schemas.Task;

					if (platformTask == null)
					{
						//not in cache - restore dataset
						await RestorePlatformObjectsAsync(token);
						platformTask = conn.GetCachedObject(Id, Platform_ClassName_Task) as DocuWare.Platform.Bpw.Schemas.Task;
						if (platformTask == null)
						{
							//has to be physically in cache now...
							throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Decision, "Called WorkflowTaskWRapper.UpdatePlatformPropertiesAsync for a task that does not exist on the server (has been already confirmed by another user).");
						}
					}

					DeserializedHttpResponse<CompositeData> temp = await PlatformTaskQueue.Instance.QueueTaskAsync(async t => await platformTask.GetCompositeDataFromCompositeDataRelationAsync(t), token, true);
					CompositeData compositeData = temp.Content;

					DecisionStamps decisionStamps = null;
					try
					{
						// The catch below turns any failure of this request into "no stamps" and
						// lets the decisions still be written.
						DeserializedHttpResponse<DecisionStamps> t = await PlatformTaskQueue.Instance.QueueTaskAsync(async c => await platformTask.GetDecisionStampsFromDecisionStampRelationAsync(c), token, true);
						decisionStamps = t.Content;
					}
					catch
					{
						//throws an exception if decisionstamp isnt available which is expected in user context
						decisionStamps = null;
					}

					// Null composite data, or data without Decisions, writes nothing, and the task
					// keeps the empty decision list from the first phase.
					if (compositeData != null && compositeData.Decisions != null)
					{
						ThreadSafeReference.Object<WorkflowTaskWrapper> taskReference = ThreadSafeReference.Create<WorkflowTaskWrapper>(this);
						await DB.Instance.PerformAsync((realm) =>
						{
							WorkflowTaskWrapper taskWrapper = realm.ResolveReference<WorkflowTaskWrapper>(taskReference);
							using (Transaction t = realm.BeginWrite())
							{
								foreach (DocuWare.Platform.Bpw.Schemas.Decision decision in compositeData.Decisions)
								{
									DecisionWrapper w = WrappableFactory.Create<DecisionWrapper>(realm, decision);
									// A decision listed in the stamp items is TakenByStamp;
									// otherwise SetStampAuto marks it AutoStamp. For example, with
									// stamp items {A}, decisions A and B, and SetStampAuto true, A
									// is TakenByStamp and B is AutoStamp.
									if (decisionStamps != null && decisionStamps.Items != null && decisionStamps.Items.Count > 0 &&
										decisionStamps.Items.Exists(i => i.Id.Equals(decision.Id)))
									{

										w.TakenByStamp = true;
									}
									else if ((compositeData.StampsSettings != null) && compositeData.StampsSettings.SetStampAuto)
									{
										w.AutoStamp = true;
									}
									taskWrapper.Decisions.Add(w);
									conn.CacheObject(decision, taskWrapper.Id + "_" + decision.Id, null);
									if (decision.FormField != null && decision.FormField.Count > 0)
									{
										decision.FormField.ForEach((field) => Connector.Instance.CacheObject(field, taskWrapper.Id + "_" + decision.Id + "_" + field.Id, null));
									}
								}

								if (decisionStamps != null && decisionStamps.StampsSettings != null)
								{
									// The Bpw settings differ from the ServerClient ones.
									// UseUserName is a string that maps to true when it is
									// non-empty, ActivityName comes straight from UseWfStepName,
									// and IsSignature comes from EnableSimpleSignature.
									DecisionStampSettingsWrapper stampSettingsWrapper = new DecisionStampSettingsWrapper()
									{
										UseUserName = !String.IsNullOrEmpty(decisionStamps.StampsSettings.UseUserName),
										UseStampDate = decisionStamps.StampsSettings.UseStampDate,
										UseStampTime = decisionStamps.StampsSettings.UseStampTime,
										ActivityName = decisionStamps.StampsSettings.UseWfStepName,
										UseDecisionName = decisionStamps.StampsSettings.UseDecisionName,
										UseFrame = decisionStamps.StampsSettings.UseFrame,
										IsSignature = decisionStamps.StampsSettings.EnableSimpleSignature
									};
									if (decisionStamps.StampsSettings.InfoFontFamily != null)
									{
										stampSettingsWrapper.InfoFontFamilyFontName = decisionStamps.StampsSettings.InfoFontFamily.fontName;
										stampSettingsWrapper.InfoFontFamilyFontSize = decisionStamps.StampsSettings.InfoFontFamily.fontSize;
										// Font style arrives as text. fontWeight "BOLD" matches
										// "bold" regardless of case, and a textDecoration of
										// "underline strikeout" sets both Underlined and
										// StrikeThrough through Contains. Null text gives false.
										// Spacing is not set on this path.
										stampSettingsWrapper.InfoFontFamilyBold = (decisionStamps.StampsSettings.InfoFontFamily.fontWeight != null && decisionStamps.StampsSettings.InfoFontFamily.fontWeight.Equals("bold", StringComparison.InvariantCultureIgnoreCase));
										stampSettingsWrapper.InfoFontFamilyItalic = (decisionStamps.StampsSettings.InfoFontFamily.fontStyle != null && decisionStamps.StampsSettings.InfoFontFamily.fontStyle.Equals("italic", StringComparison.InvariantCultureIgnoreCase));
										stampSettingsWrapper.InfoFontFamilyStrikeThrough = decisionStamps.StampsSettings.InfoFontFamily.textDecoration != null && decisionStamps.StampsSettings.InfoFontFamily.textDecoration.Contains("strikeout", StringComparison.InvariantCultureIgnoreCase);
										stampSettingsWrapper.InfoFontFamilyUnderlined = decisionStamps.StampsSettings.InfoFontFamily.textDecoration != null && decisionStamps.StampsSettings.InfoFontFamily.textDecoration.Contains("underline", StringComparison.InvariantCultureIgnoreCase);
									}
									if (decisionStamps.StampsSettings.StampFont != null)
									{
										stampSettingsWrapper.StampFontFontName = decisionStamps.StampsSettings.StampFont.fontName;
										stampSettingsWrapper.StampFontFontSize = decisionStamps.StampsSettings.StampFont.fontSize;
										stampSettingsWrapper.StampFontBold = (decisionStamps.StampsSettings.StampFont.fontWeight != null && decisionStamps.StampsSettings.StampFont.fontWeight.Equals("bold", StringComparison.InvariantCultureIgnoreCase));
										stampSettingsWrapper.StampFontItalic = (decisionStamps.StampsSettings.StampFont.fontStyle != null && decisionStamps.StampsSettings.StampFont.fontStyle.Equals("italic", StringComparison.InvariantCultureIgnoreCase));
										stampSettingsWrapper.StampFontStrikeThrough = decisionStamps.StampsSettings.StampFont.textDecoration != null && decisionStamps.StampsSettings.StampFont.textDecoration.Contains("strikeout", StringComparison.InvariantCultureIgnoreCase);
										stampSettingsWrapper.StampFontUnderlined = decisionStamps.StampsSettings.StampFont.textDecoration != null && decisionStamps.StampsSettings.StampFont.textDecoration.Contains("underline", StringComparison.InvariantCultureIgnoreCase);
									}
									realm.Add(stampSettingsWrapper, update: false);
									taskWrapper.DecisionStampSettings = stampSettingsWrapper;
								}
								t.Commit();
							}
						});
						token.ThrowIfCancellationRequested();
					}
				}
				else
				{
					// Simple-task branch of the older API. It uses the same cache, restore and
					// throw pattern keyed with the SimpleTaskListItem class name.
					DocuWare.Platform.Bpw.Schemas.SimpleTaskListItem platformTask = conn.GetCachedObject(Id, Platform_ClassName_SimpleTask) as DocuWare.Platform.Bpw.Schemas.SimpleTaskListItem;

					if (platformTask == null)
					{
						//not in cache - restore dataset
						await RestorePlatformObjectsAsync(token);
						platformTask = conn.GetCachedObject(Id, Platform_ClassName_SimpleTask) as DocuWare.Platform.Bpw.Schemas.SimpleTaskListItem;
						if (platformTask == null)
						{
							//has to be physically in cache now...
							throw new ObjectGoneException(ObjectGoneExceptionCode.Missing_Decision, "Called WorkflowTaskWRapper.UpdatePlatformPropertiesAsync for a task that does not exist on the server (has been already confirmed by another user).");
						}
					}

					DeserializedHttpResponse<DocuWare.Platform.Bpw.Schemas.SimpleTaskListItem> temp = await PlatformTaskQueue.Instance.QueueTaskAsync(async t => await platformTask.GetSimpleTaskListItemFromSelfRelationAsync(t), token, true);
					DocuWare.Platform.Bpw.Schemas.SimpleTaskListItem platformTaskComplete = temp.Content;

					ThreadSafeReference.Object<WorkflowTaskWrapper> taskReference = ThreadSafeReference.Create<WorkflowTaskWrapper>(this);
					await DB.Instance.PerformAsync((realm) =>
					{
						WorkflowTaskWrapper taskWrapper = realm.ResolveReference<WorkflowTaskWrapper>(taskReference);
						using (Transaction t = realm.BeginWrite())
						{
							taskWrapper.RequestTask.Description = platformTaskComplete.Description;
							if (platformTaskComplete.Decisions != null && platformTaskComplete.Decisions.Count > 0)
							{
								foreach (SimpleTaskDecision decision in platformTaskComplete.Decisions)
								{
									DecisionWrapper w = WrappableFactory.Create<DecisionWrapper>(realm, decision);
									// SetStampAuto applies to every decision of the task;
									// TakenByStamp is never set on this path.
									if (platformTaskComplete.SetStampAuto)
									{
										w.AutoStamp = true;
									}
									taskWrapper.Decisions.Add(w);
									conn.CacheObject(decision, taskWrapper.Id + "_" + decision.Id, null);
								}
							}
							t.Commit();
						}
					});
					token.ThrowIfCancellationRequested();
				}
			}
		}

		/// <summary>
		/// Deletes the children before this object, and each collection is unlinked before its
		/// members are removed. Like Init, it uses this object's realm, so it needs an open write
		/// transaction.
		/// </summary>
		public void Remove()
		{

			if (WorkflowTask != null)
			{
				// The ToList snapshot lets the column list be cleared first; the deletions then
				// run over the copy, not over the list being emptied.
				var toDelete = WorkflowTask.ColumnValues.ToList();
				WorkflowTask.ColumnValues.Clear();
				foreach (var existingColumn in toDelete)
				{
					Realm.Remove(existingColumn);
				}
				// The link is nulled before the child is deleted, so the task never points at a
				// removed object.
				var existingTask = WorkflowTask;
				WorkflowTask = null;
				Realm.Remove(existingTask);
			}
			if (RequestTask != null)
			{
				WorkflowRequestTaskWrapper existingTask = RequestTask;
				RequestTask = null;
				Realm.Remove(existingTask);
			}

			if (Decisions != null && Decisions.Count > 0)
			{
				//have to cache this in a list - removing from a ThreadSafeList that we are enumerating messes up the enumeration (index out of bounds exceptions etc)
				List<DecisionWrapper> decList = new List<DecisionWrapper>(Decisions);

				Decisions.Clear();

				foreach (DecisionWrapper dec in decList)
				{
					((Wrappable)dec).Remove();
				}
			}
			// The stamp settings are deleted here. Document is not touched, so its object stays in
			// the realm.
			if (DecisionStampSettings != null)
			{
				Realm.Remove(DecisionStampSettings);
			}
			// This object goes last, because the children are reached through its properties.
			Realm.Remove(this);
		}

		#endregion Wrappable
		#region Properties


		/// <summary>
		/// Together with a class-name constant this forms the Connector cache key, and it is the
		/// prefix of every decision cache key.
		/// </summary>
		public string Id { get; set; }

		public DocumentWrapper Document { get; set; }

		public bool IsRead { get; set; }

		public string InstanceId { get; set; }

		public WorkflowWorkflowTaskWrapper WorkflowTask { get; set; }

		public WorkflowRequestTaskWrapper RequestTask { get; set; }

		/// <summary>
		/// A getter-only IList, which Realm backs with a managed list. Add and Clear work only
		/// inside a write transaction.
		/// </summary>
		public IList<DecisionWrapper> Decisions { get; }

		public DecisionStampSettingsWrapper DecisionStampSettings { get; set; }
		#endregion Properties
		#region Platform extensions
		/// <summary>
		/// Passed to Connector.GetCachedObject together with Id to choose which cached platform
		/// type to look up.
		/// </summary>
		public static readonly string Platform_ClassName_Task = "Task";
		public static readonly string Platform_ClassName_WorkflowTask = "WorkflowTask";
		public static readonly string Platform_ClassName_RequestTask = "RequestTask";
		public static readonly string Platform_ClassName_SimpleTask = "SimpleTaskListItem";
		/// <summary>
		/// Refetches just this task from the server into the Connector cache so
		/// UpdatePlatformPropertiesAsync can find it. The owning workflow's cached container is
		/// restored first if needed. Throws DisconnectedException when not logged in and
		/// InvalidOperationException when no workflow holds this task.
		/// </summary>
		public async System.Threading.Tasks.Task RestorePlatformObjectsAsync(CancellationToken token)
		{
			Connector conn = Connector.Instance;

			if (!conn.IsLoggedIn)
			{
				throw new DisconnectedException("Called WorkflowTaskWrapper.RestorePlatformObjectsAsync while not logged in.");
			}




			// ToList loads every WorkflowWrapper and then searches them for the first valid one
			// whose Tasks contain this object. The cost grows with the number of workflows times
			// the number of tasks in each.
			WorkflowWrapper workflowWrapper = Realm.All<WorkflowWrapper>().ToList().FirstOrDefault(w => w.IsValid && w.Tasks != null && w.Tasks.FirstOrDefault(i => i.Equals(this)) != null);


			if (workflowWrapper == null)
			{
				throw new InvalidOperationException("This task does not belong to any workflow.");
			}

			object platformObject = null;

			// The two fixed ids map to their own cached containers and type names; any other Id is
			// looked up as a Workflow.
			if (workflowWrapper.Id == "WorkflowRequests_Id")
			{
				//request task!
				platformObject = conn.GetCachedObject("WorkflowRequests_Id", "WorkflowRequests");
			}
			else if(workflowWrapper.Id == "SimpleTasks_Id")
            {
				platformObject = conn.GetCachedObject("SimpleTasks_Id", "SimpleTasksData");
			}
            else
			{
				platformObject = conn.GetCachedObject(workflowWrapper.Id, "Workflow");
			}

			if (platformObject == null)
			{
				// On a miss the workflow restores its own platform objects and the lookup is
				// retried. If it still misses, this method returns without error, and the caller's
				// second cache check then throws ObjectGoneException.
				await workflowWrapper.RestorePlatformObjectsAsync(token);
				if (workflowWrapper.Id == "WorkflowRequests_Id")
				{
					//request task!
					platformObject = conn.GetCachedObject("WorkflowRequests_Id", "WorkflowRequests");
				}
				else if (workflowWrapper.Id == "SimpleTasks_Id")
				{
					platformObject = conn.GetCachedObject("SimpleTasks_Id", "SimpleTasksData");
				}
                else
				{
					platformObject = conn.GetCachedObject(workflowWrapper.Id, "Workflow");
				}
				if (platformObject == null)
				{
					return;
				}
			}

			if (conn.DocuWareVersion >= 700)
			{
				// Asks for exactly one task at this task's position in the workflow. For example,
				// a task at index 4 gives Start 4 and Count 1.
				TasksQuery taskQuery = new TasksQuery()
				{
					Start = workflowWrapper.Tasks.IndexOf(this),
					Count = 1
				};

				if (workflowWrapper.Id == "WorkflowRequests_Id")
				{
					DocuWare.Platform.ServerClient.WorkflowRequests platformRequests = platformObject as DocuWare.Platform.ServerClient.WorkflowRequests;
					DeserializedHttpResponse<RequestTasks> response = await PlatformTaskQueue.Instance.QueueTaskAsync(async t => await platformRequests.PostToMyTasksRelationForRequestTasksAsync(t, taskQuery), token, true);
					RequestTasks tasks = response.Content;

					if (tasks != null && tasks.Task != null && tasks.Task.Count > 0)
					{
						// Each returned task is cached under its own Id, where
						// UpdatePlatformPropertiesAsync looks it up.
						tasks.Task.ForEach((task) => Connector.Instance.CacheObject(task, task.Id, null));
					}
				}
				else
				{
					DocuWare.Platform.ServerClient.Workflow platformWorkflow = platformObject as DocuWare.Platform.ServerClient.Workflow;

					DeserializedHttpResponse<WorkflowTasks> response = await PlatformTaskQueue.Instance.QueueTaskAsync(async t => await platformWorkflow.PostToTasksRelationForWorkflowTasksAsync(t, taskQuery), token, true);

					DocuWare.Platform.ServerClient.WorkflowTasks tasks = response.Content;



					if (tasks != null && tasks.Task != null && tasks.Task.Count > 0)
					{
						tasks.Task.ForEach((task) => Connector.Instance.CacheObject(task, task.Id, null));
					}
				}
			}
			else
			{
				// The older API query starts one position later than the newer one: a task at
				// index 4 gives Start 5 and Count 1.
				TaskQuery taskQuery = new TaskQuery()
				{
					Start = workflowWrapper.Tasks.IndexOf(this) + 1,
					Count = 1
				};

				if (workflowWrapper.Id == "SimpleTasks_Id")
				{
					DocuWare.Platform.Bpw.Schemas.SimpleTasksData platformRequests = platformObject as DocuWare.Platform.Bpw.Schemas.SimpleTasksData;
					DeserializedHttpResponse<SimpleTaskListItems> response = await PlatformTaskQueue.Instance.QueueTaskAsync(async t => await platformRequests.PostToTasksRelationForSimpleTaskListItemsAsync(t, taskQuery), token, true);
					SimpleTaskListItems tasks = response.Content;

					if (tasks != null && tasks.SimpleTaskListItem != null && tasks.SimpleTaskListItem.Count > 0)
					{
						// The item's Id is read through the BaseSimpeWorkflowleItem base type, and
						// the item is cached under it.
						tasks.SimpleTaskListItem.ForEach((task) => Connector.Instance.CacheObject(task, ((BaseSimpeWorkflowleItem)task).Id, null));
					}
				}
				else
				{
					DocuWare.Platform.Bpw.Schemas.Workflow platformWorkflow = platformObject as DocuWare.Platform.Bpw.Schemas.Workflow;

					DeserializedHttpResponse<DocuWare.Platform.Bpw.Schemas.Tasks> response = await PlatformTaskQueue.Instance.QueueTaskAsync(async t => await platformWorkflow.PostToTasksRelationForTasksAsync(t, taskQuery), token, true);

					DocuWare.Platform.Bpw.Schemas.Tasks tasks = response.Content;



					if (tasks != null && tasks.Task != null && tasks.Task.Count > 0)
					{
						// Each task is cached under its own Id for the lookup in
						// UpdatePlatformPropertiesAsync.
						tasks.Task.ForEach((task) => Connector.Instance.CacheObject(task, task.Id, null));
					}
				}
			}
		}

		#endregion Platform extensions
	}
}
