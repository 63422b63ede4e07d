/*
 * Gives a Windows service the failure actions restart, restart, then nothing, each with a
 * one-minute delay, through the Service Control Manager. SetRecoveryOptions opens the manager,
 * locks its database and opens the service. It then packs the actions into unmanaged memory as
 * type/delay integer pairs and passes them in a SERVICE_FAILURE_ACTIONS structure to
 * ChangeServiceConfig2. A finally block unlocks and closes the handles and frees the memory on
 * every exit path, including the early returns. It returns false when a handle can't be obtained,
 * when the actions can't be set (access denied or any other error) or when an exception is thrown.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace ZENMEREX.PatchInstaller
{
  [ComVisible(false), ClassInterface(ClassInterfaceType.None)]
  internal class ProcessService 
  {
    // flags sent to ServiceControlManager to indicate the access level the calller requires
    private const int SC_MANAGER_ALL_ACCESS            = 0xF003F;  

    // flags sent to ServicesControlManager to indictate what action to take
    private const int SERVICE_ALL_ACCESS               = 0xF01FF;

    private const int SERVICE_CONFIG_DESCRIPTION       = 1;
    private const int SERVICE_CONFIG_FAILURE_ACTIONS   = 2;

    // SERVICE_NO_CHANGE indicates the number of failure actions should not change
    private const int SERVICE_NO_CHANGE = -1;

    // Service Control Manager error codes
    private const int ERROR_ACCESS_DENIED = 5;

    // 1 minute failure recovery delay
    private const int SERVICE_RESTART_TIME = 60000; 

    // Win32 native functions signature
    [DllImport("advapi32.dll")]
    private static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, int dwDesiredAccess);

    [DllImport("advapi32.dll")]
    private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, int dwDesiredAccess);

    [DllImport("advapi32.dll")]
    private static extern IntPtr LockServiceDatabase(IntPtr hSCManager);

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2", SetLastError = true)]
    private static extern bool ChangeServiceFailureActions(IntPtr hService, int dwInfoLevel, [MarshalAs(UnmanagedType.Struct)] ref SERVICE_FAILURE_ACTIONS lpInfo);

    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(IntPtr hSCObject);

    [DllImport("advapi32.dll")]
    private static extern bool UnlockServiceDatabase(IntPtr hSCManager);
    
    private ProcessService()
    {
    }
    
    public static bool SetRecoveryOptions (string aServiceName)
    {
      bool anReturnValue = true;
      
      // The list order is the order the manager applies on the first, second and later failures.
      ArrayList anActions = new ArrayList();
      anActions.Add(new FailureAction(RecoverAction.Restart,SERVICE_RESTART_TIME));
      anActions.Add(new FailureAction(RecoverAction.Restart,SERVICE_RESTART_TIME));
      anActions.Add(new FailureAction(RecoverAction.None,SERVICE_RESTART_TIME));

      IntPtr aSCManager    = IntPtr.Zero;
      IntPtr aService      = IntPtr.Zero;
      IntPtr anActionsPtr  = IntPtr.Zero;
      IntPtr aLockHandle   = IntPtr.Zero;
      
      try
      {
        // attempt to get a handle for the Service Control Manager
        aSCManager = OpenSCManager(null,null,SC_MANAGER_ALL_ACCESS);

        if (aSCManager == IntPtr.Zero)
        {
          return false;
        }

        // attempt to lock the SCM
        aLockHandle = LockServiceDatabase(aSCManager);

        if (aLockHandle == IntPtr.Zero)
        {
          return false;
        }

        // attempt to get a handle for this service
        aService = OpenService(aSCManager, aServiceName, SERVICE_ALL_ACCESS);

        if (aService == IntPtr.Zero)
        {
          return false;
        }

        int nActions = anActions.Count;
        // Flattened as type, delay pairs in the native action layout: three actions give {1,
        // 60000, 1, 60000, 0, 60000}, six ints.
        int[] anArray = new int[nActions * 2];
        int anIndex = 0;

        foreach(FailureAction anAction in anActions)
        {
          anArray[anIndex] = (int)anAction.Type;
          anArray[++anIndex] = anAction.Delay;
          ++anIndex;
        }

        // Six ints take 24 bytes; Marshal.Copy counts elements, not bytes, hence nActions * 2 on
        // the next line.
        anActionsPtr = Marshal.AllocHGlobal(nActions * 8); // 2 ints per sa = 2 * 4 = 8
        Marshal.Copy(anArray,0,anActionsPtr,nActions * 2);

        SERVICE_FAILURE_ACTIONS anInfo = new SERVICE_FAILURE_ACTIONS();
        anInfo.cActions = nActions;
        anInfo.dwResetPeriod = 0;
        anInfo.lpsaActions = anActionsPtr;

        if (!ChangeServiceFailureActions(aService, SERVICE_CONFIG_FAILURE_ACTIONS, ref anInfo))
        {
          int anError = Marshal.GetLastWin32Error();
          if(anError == ERROR_ACCESS_DENIED)
          {
            return false;
          }
          // Any other error leaves the actions unset as well.
          anReturnValue = false;
        }
      }
      catch (Exception)
      {
        anReturnValue = false;
      }
      finally
      {
        // The lock was taken through the manager handle, so it is released before that handle is
        // closed; the service handle and the buffer are released independently of it.
        if (aSCManager != IntPtr.Zero)
        {
          if (aLockHandle != IntPtr.Zero)
          {
            UnlockServiceDatabase(aLockHandle);
            aLockHandle = IntPtr.Zero;
          }
          CloseServiceHandle(aSCManager);
          aSCManager = IntPtr.Zero;
        }
        if (aService != IntPtr.Zero)
        {
          CloseServiceHandle(aService);
          aService = IntPtr.Zero;
        }
        if (anActionsPtr != IntPtr.Zero)
        {
          Marshal.FreeHGlobal(anActionsPtr);
          anActionsPtr = IntPtr.Zero;
        }
      }
      return anReturnValue;
    }

    /// <summary>
    /// Pairs a recovery action with its delay, in milliseconds, before it runs.
    /// </summary>
    private class FailureAction
    {
      private RecoverAction myType;
      private int myDelay;
      
      public FailureAction()
      {
      }
      
      public FailureAction(RecoverAction aActionType, int aActionDelay)
      {
        myType = aActionType;
        myDelay = aActionDelay;
      }

      public RecoverAction Type
      {
        get { return myType; }
        set { myType = value; }
      }
      public int Delay
      {
        get { return myDelay; }
        set { myDelay = value; }
      }
    }

    /// <summary>
    /// Field order mirrors the native structure so it can be passed by ref; the two strings stay
    /// null, and the actions pointer is carried as an IntPtr, pointer-sized in 32-bit and 64-bit
    /// processes alike.
    /// </summary>
    private struct SERVICE_FAILURE_ACTIONS
    {
      public int dwResetPeriod;
      public string lpRebootMsg;
      public string lpCommand;
      public int cActions;
      public IntPtr lpsaActions;
    }
    
    /// <summary>
    /// These values are the numbers the manager expects in each action's type field.
    /// </summary>
    private enum RecoverAction : int
    {
      None = 0,
      Restart = 1,
      Reboot = 2,
      RunCommand = 3,
    }
  }
}
