namespace QuickFix;
