/*
 * Defines NucleiCore, a mutable record of protocol, verb, identifier, comment and rule strings
 * plus two parallelism integers. It has a default constructor and a field-by-field copy
 * constructor.
 */
using System;


namespace Norvinia.Protocol.Transaction
{
    public class NucleiCore
    {
        public string prot;
        public string verb;
        /// <summary>
        /// Verb reads and writes the same storage as the public verb field.
        /// </summary>
        public string Verb
        {
            get { return verb; }
            set { verb = value; }
        }
        public string origin_id;
        public string refid;
        public string data_id;
        public string comment;
        public string rule;
        public int in_parallel;
        public int in_threadidx;

        /// <summary>
        /// Defaults: every string is empty rather than null, in_parallel is 1 and in_threadidx is
        /// 0.
        /// </summary>
        public NucleiCore()
        {
            prot		= String.Empty;
            verb		= String.Empty;
            origin_id   = String.Empty;
            refid		= String.Empty;
            data_id		= String.Empty;
            comment		= String.Empty;
            rule		= String.Empty;
            in_parallel = 1;
            in_threadidx = 0;
        }

        /// <summary>
        /// Copies each field from prev; strings are immutable, so later assignments on either
        /// object do not affect the other. A null prev throws NullReferenceException.
        /// </summary>
        public NucleiCore( NucleiCore prev )
        {
            prot		= prev.prot;
            verb		= prev.verb;
            origin_id   = prev.origin_id; 
            refid		= prev.refid;
            data_id		= prev.data_id;
            comment		= prev.comment;
            rule		= prev.rule;
            in_parallel = prev.in_parallel;
            in_threadidx = prev.in_threadidx;
        }

    } //end of NucleiCore class
}
