/*
 * Carries a job id and the worker thread's position for tracing. For example, GetTraceId(" ") with
 * ThreadIndex 2, ThreadCount 4 and JobsExecuted 7 gives " th:2/4:7". Dispose only marks the object
 * disposed and suppresses finalization; the finalizer calls Dispose(false).
 */
namespace Norvinia.Protocol
{
   public class JobQueueMeta : System.IDisposable
   {
      public int iJobId = 0;
      public int ThreadIndex = 0;
      public int ThreadCount = 0;
      public int JobsExecuted = 0;

      protected bool disposed = false;

      public JobQueueMeta()
      {
      }
      public JobQueueMeta(int jobId, int thIndex, int thCount)
      {
         iJobId = jobId;
         ThreadIndex = thIndex;
         ThreadCount = thCount;
      }

      public string GetTraceId(string prefix)
      {
         return prefix + "th:" + ThreadIndex.ToString() + "/" + ThreadCount.ToString() + ":" + JobsExecuted.ToString();
      }

      public void Dispose()
      {
         if (!disposed)
            Dispose(true);
         System.GC.SuppressFinalize(this);
      }

      protected virtual void Dispose(bool disposing)
      {
         if (disposed) return;
         disposed = true;
      }

      ~JobQueueMeta()
      {
         Dispose(false);
      }
   }
}
