/*
 * Carries one course row of a user's learning plan. It is bound from the data API's JSON and also
 * saved as JSON in localStorage as the selected plan.
 */
using System;

namespace Fendetro.Reporter.Data.Models
{
    /// <summary>
    /// One course of one user's learning plan, as the data API returns it. Dates the API has no
    /// value for come as now plus 100 years.
    /// </summary>
    public class LearningPlanCourses
    {
        /// <summary>
        /// Used with this exact spelling: JSON binding and the stored selected plan both use this
        /// key, so renaming it breaks reading rows and stored plans.
        /// </summary>
        public string LeaningPlanName { get; set; }
        public string CourseName { get; set; }
        public string Username { get; set; }
        public string FullName { get; set; }
        public string DealerCode { get; set; }
        public string DealerName { get; set; }
        /// <summary>
        /// A role column. In the CSV export a filled role goes out under a spaced name such as
        /// "General Manager" with the value "Yes", and an empty role's column is dropped.
        /// </summary>
        public string GeneralManager { get; set; }
        public string FinancialManagerSalesAdmin { get; set; }
        public string SalesManager { get; set; }
        public string SalesPerson { get; set; }
        public string MarketingCrmManager { get; set; }
        public string PreownedManager { get; set; }
        public string ServiceManager { get; set; }
        public string ServiceAdvisor { get; set; }
        public string WarrantyManager { get; set; }
        public string SparePartsManager { get; set; }
        public string SeniorTechnician { get; set; }
        public string CollisionCenterTechnician { get; set; }
        public string PaintShopTechnician { get; set; }
        public string Receptionist { get; set; }
        public string Technician { get; set; }
        public string Certification1 { get; set; }
        public string Certification2 { get; set; }
        public string Certification3 { get; set; }
        public string CurrentLearningPlanStatus { get; set; }
        public string CurrentLearningPlanLevel { get; set; }
        public int CurrentLearningPlanLevelOrder { get; set; }
        public string CurrentCourseStatus { get; set; }
        public int CurrentCourseStatusOrder { get; set; }
        public string CompletionPercentage { get; set; }
        /// <summary>
        /// The due date as ready-formatted text, kept beside the DateTime form below; an empty
        /// value goes out as empty text in the CSV.
        /// </summary>
        public string LpDueDate { get; set; }
        public DateTime LearningPlanDueDate { get; set; }
        public DateTime LearningPlanCompletionDate { get; set; }
        public string CourseEnrollmentStatus { get; set; }
        public string CourseCompletionDate { get; set; }
    }
}
