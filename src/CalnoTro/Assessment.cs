/*
 * Plain data classes with public fields and no methods describe an assessment: its version and
 * total marks, labelled sections with their own marks, sources for answer points with printed and
 * PDF page numbers, per-point scoring marks, and an optional skill asset. The skill asset carries
 * numbered spots with X and Y coordinates, slots and an answer key.
 */
using System;
using System.Security.Cryptography;

namespace CalnoTro
{
    public class AssessmentSection
    {
        public string Label;
        public string Text;
        public decimal Marks;
        public int[] AnswerPointIndices;
    }
    public class AnswerPointSource
    {
        public string Text;
        public string Verification;
        public int PrintedPage;
        public int PdfPage;
        public bool Verbatim;
    }
    public class ScoringPoint
    {
        public int AnswerPointIndex;
        public decimal Marks;
    }
    public class NumberedSpot
    {
        public int Number; public double X; public double Y;
    }
    public class SkillAsset
    {
        public string Type, StudentAsset, StudentAssetSha256;
        public int[] SourcePages;
        public NumberedSpot[] NumberedSpots;
        public string[] Slots, AnswerKey;
    }
    public class Assessment
    {
        public int Version;
        public decimal Marks;
        public AssessmentSection[] Sections;
        public AnswerPointSource[] AnswerPointSources;
        public ScoringPoint[] Scoring;
        public SkillAsset SkillAsset;
    }
}
