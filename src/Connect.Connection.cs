using System;

namespace BuildStream2003
{
	public partial class Connect
	{
		/// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
		/// <param term='application'>Root object of the host application.</param>
		/// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
		/// <param term='addInInst'>Object representing this Add-in.</param>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnConnection(object application, Extensibility.ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{
			_applicationObject = (EnvDTE._DTE)application;
			_addInInstance = (EnvDTE.AddIn)addInInst;
			m_buildEvents = _applicationObject.Events.BuildEvents;
			m_buildEvents.OnBuildBegin += new EnvDTE._dispBuildEvents_OnBuildBeginEventHandler(m_buildEvents_OnBuildBegin);
			m_buildEvents.OnBuildProjConfigBegin += new EnvDTE._dispBuildEvents_OnBuildProjConfigBeginEventHandler(m_buildEvents_OnBuildProjConfigBegin);
			m_buildEvents.OnBuildProjConfigDone += new EnvDTE._dispBuildEvents_OnBuildProjConfigDoneEventHandler(m_buildEvents_OnBuildProjConfigDone);
			m_buildEvents.OnBuildDone += new EnvDTE._dispBuildEvents_OnBuildDoneEventHandler(BuildEvents_OnBuildDone);
		}

		/// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
		/// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnDisconnection(Extensibility.ext_DisconnectMode disconnectMode, ref Array custom)
		{
			m_buildEvents.OnBuildBegin -= new EnvDTE._dispBuildEvents_OnBuildBeginEventHandler(m_buildEvents_OnBuildBegin);
			m_buildEvents.OnBuildProjConfigBegin -= new EnvDTE._dispBuildEvents_OnBuildProjConfigBeginEventHandler(m_buildEvents_OnBuildProjConfigBegin);
			m_buildEvents.OnBuildProjConfigDone -= new EnvDTE._dispBuildEvents_OnBuildProjConfigDoneEventHandler(m_buildEvents_OnBuildProjConfigDone);
			m_buildEvents.OnBuildDone -= new EnvDTE._dispBuildEvents_OnBuildDoneEventHandler(BuildEvents_OnBuildDone);
		}
	}
}
