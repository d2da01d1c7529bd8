/*
 * Plain data holders for curriculum weights: weighted lessons with a unit, a From/To range and a
 * reason, and weighted themes with key lists.
 */
using System.Collections.Generic;

public class LessonWeight{public string Id,Name,Reason;public int Unit,From,To;public double Weight;}
public class ThemeWeight{public string Id,Name;public double Weight;public string[] Keys;}
public class CurriculumWeights{public List<LessonWeight> Lessons;public List<ThemeWeight> Themes;}
