namespace Amazon.DAX.ResourceModel
{
}
